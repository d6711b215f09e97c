using System.IO;

namespace EdExtensions
{
    public static class EdDirectoryHelper
    {
        /// <summary>
        /// Создает папку (со всеми родительскими), если ее нет
        /// </summary>
        public static void CreateIfNoExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }
}
