using System.ComponentModel;

namespace EdStorage
{
    /// <summary>
    /// Имена файлов, сохраняемых библиотеками (имя - в описании)
    /// </summary>
    public enum FilenameKind
    {
        [Description("RcRegDialogFilter_SMDO.txt")]
        RcRegDialogFilter_SMDO
    }
}
