/*
 * Maps EdsTypeKind values to display captions through a dictionary that the static constructor
 * builds once and the GetCaption extension method reads.
 */
using System.Collections.Generic;

namespace SolteTia.Enums
{
    public static class EdsTypeKindExtensions
    {
        private static Dictionary<EdsTypeKind, string> _captions;

        static EdsTypeKindExtensions()
        {
            _captions = new Dictionary<EdsTypeKind, string>(2);

            _captions.Add(EdsTypeKind.CreatorEds, "ЭЦП составителя ПСО");
            _captions.Add(EdsTypeKind.ApproverEds, "ЭЦП утверждающего ПСО");
        }

        public static string GetCaption(this EdsTypeKind source)
        {
            // The dictionary holds entries for CreatorEds and ApproverEds only; any value without
            // an entry throws KeyNotFoundException.
            return _captions[source];
        }
    }
}
