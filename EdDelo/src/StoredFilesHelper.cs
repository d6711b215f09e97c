/*
 * Supplies the file name used for the registration dialog filter, taken from the description of a
 * FilenameKind value.
 */
using EdExtensions;
using EdStorage;
using System;

namespace EdDelo
{
    public sealed class StoredFilesHelper
    {
        private static string _RegDialogFilterFileName;
        [Obsolete("use appTag")]
        public static string RegDialogFilterFileName
        {
            get
            {
                // Until SetRegDialogFilterFileName is called, the first read falls back to the
                // SMDO kind's description and caches it.
                if (string.IsNullOrEmpty(_RegDialogFilterFileName))
                {
                    _RegDialogFilterFileName = FilenameKind.RcRegDialogFilter_SMDO.GetDescription();
                }
                return _RegDialogFilterFileName;
            }
        }
        public static void SetRegDialogFilterFileName(FilenameKind fk)
        {
            _RegDialogFilterFileName = fk.GetDescription();
        }
    }
}
