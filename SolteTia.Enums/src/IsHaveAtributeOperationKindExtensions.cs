/*
 * Gives each IsHaveAtributeOperationKind a caption through GetCaption, which reads a dictionary
 * set up once by the static constructor.
 */
using EdExtensions;
using System.Collections.Generic;

namespace SolteTia.Enums
{
    public static class IsHaveAtributeOperationKindExtensions
    {
        private static readonly Dictionary<IsHaveAtributeOperationKind, string> _descriptions;

        static IsHaveAtributeOperationKindExtensions()
        {
            // The field is passed by ref because it is readonly and starts null, and C# allows it
            // to be assigned only here, in the static constructor.
            EdEnumExtensions.FillPairs(ref _descriptions);
        }

        public static string GetCaption(this IsHaveAtributeOperationKind source)
        {
            return _descriptions[source];
        }
    }
}
