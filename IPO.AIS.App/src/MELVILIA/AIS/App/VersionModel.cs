/*
 * Parses a "major.minor" string into two integers.
 */
namespace MELVILIA.AIS.App
{
    public sealed class VersionModel
    {
        public VersionModel(string versionStr)
        {
            VersionStr = versionStr;
            // "1.5.3" gives 1 and 5; a string without '.', or with a non-numeric part, throws.
            var parts = versionStr.Split('.');
            Maj = int.Parse(parts[0]);
            Min = int.Parse(parts[1]);
        }

        public string VersionStr { get; }
        public int Maj { get; }
        public int Min { get; }
    }
}
