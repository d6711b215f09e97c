namespace SolteTia.Enums
{
    /// <summary>
    /// Tens give the object kind; a value ending in 1 is the printable docx form of the XML kind
    /// before it.
    /// </summary>
    public enum IpoFileTypeKind
    {
        DocXml = 20,
        InnInvXml = 30,

        /// <summary>
        /// Опись документов
        /// </summary>
        InnInvDocx = 31,
        DeloXml = 40,

        PsoXml = 50,

        /// <summary>
        /// Печатная форма Описи
        /// </summary>
        PsoDocx = 51
    }
}
