/*
 * Maps each ProgressMessageKind to a caption through a dictionary that the static constructor
 * builds once and GetCaption reads.
 */
using System.Collections.Generic;

namespace SolteTia.Enums
{
    public static class ProgressMessageKindExtensions
    {
        private static Dictionary<ProgressMessageKind, string> _captions;

        static ProgressMessageKindExtensions()
        {
            _captions = new Dictionary<ProgressMessageKind, string>(5);

            // The captions repeat the member names and Description texts as separate strings, so
            // renaming a member leaves them unchanged.
            _captions.Add(ProgressMessageKind.Loading, "Loading");
            _captions.Add(ProgressMessageKind.Error, "Error");
            _captions.Add(ProgressMessageKind.Complete, "Complete");
            _captions.Add(ProgressMessageKind.None, "None");
            _captions.Add(ProgressMessageKind.Inform, "Inform");
        }

        public static string GetCaption(this ProgressMessageKind source)
        {
            // All five members have entries; only a value cast from outside 0 to 4 throws
            // KeyNotFoundException.
            return _captions[source];
        }
    }
}
