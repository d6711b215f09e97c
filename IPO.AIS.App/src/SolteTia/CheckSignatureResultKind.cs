/*
 * Outcome kinds of a signature check; Null comes first and so is the default value.
 */
namespace SolteTia
{
    public enum CheckSignatureResultKind
    {
        Null,

        CheckIn,

        NotActual,

        Protected,

        IsHaveDocx,

        NoEdsDelo,
        HasEdsDelo,

        HasApproveEdsPso,
        HasHCreatorEdsPso,
        NoEdsPso
    }
}
