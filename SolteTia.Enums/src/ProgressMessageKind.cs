/*
 * Progress message kinds with implicit values 0 to 4, each with an English Description equal to
 * its own name.
 */
using System.ComponentModel;

namespace SolteTia.Enums
{
    public enum ProgressMessageKind
    {
        [Description("Loading")]Loading,
        [Description("Error")]Error,
        [Description("Complete")]Complete,
        [Description("None")]None,
        [Description("Inform")]Inform
    }
}
