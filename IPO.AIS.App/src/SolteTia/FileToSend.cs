/*
 * Immutable record of one file to be sent: its id, title, length, hash, creation time, path and
 * the paths of its signature files, all set once in the constructor.
 */
using System;
using System.Collections.Generic;

namespace SolteTia
{
    /// <summary>
    /// Класс для сериализации/десерилиализации справок о файлах, отправляемых на сервер.
    /// </summary>
    public sealed class FileToSend
    {
        /// <summary>
        /// No argument is checked. sigPaths is stored as the same list reference, so later changes
        /// to that list show through SigPaths.
        /// </summary>
        public FileToSend(int id, string title, long length, string beltHash, DateTime createTs, string filePath, List<string> sigPaths)
        {
            Id = id;
            Title = title;
            Length = length;
            BeltHash = beltHash;
            CreateTs = createTs;
            FilePath = filePath;
            SigPaths = sigPaths;
        }

        public int Id { get; }
        public string Title { get; }
        public long Length { get; }
        public string BeltHash { get; }
        public DateTime CreateTs { get; }
        public string FilePath { get; }
        public List<string> SigPaths { get; }
    }
}
