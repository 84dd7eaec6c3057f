using System;
using System.IO;

namespace Jallavia.Breeze.Api.Util
{
    public static class FileHelper
    {
        /// <summary>
        /// A file that is deleted when disposed.
        /// </summary>
        public sealed class DisposableFile : IDisposable
        {
            public string Path { get; }

            public DisposableFile(string path) => Path = path;

            public void Dispose()
            {
                if (File.Exists(Path))
                {
                    File.Delete(Path);
                }
            }
        }

        /// <summary>
        /// Creates an empty file with a unique name in the folder (the system temp folder when
        /// none is given) and returns its path.
        /// </summary>
        public static string CreateTempFile(string prefix, string extension, string folder = null)
        {
            folder ??= Path.GetTempPath();
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"{prefix}{Guid.NewGuid():N}{extension}");
            File.Create(path).Dispose();
            return path;
        }

        public static DisposableFile CreateDisposableFile(string prefix, string extension) =>
            new(CreateTempFile(prefix, extension));

        /// <summary>
        /// Copies the file to a new temp file with the same extension and returns the copy's path.
        /// </summary>
        public static string CopyToTempFile(string filePath)
        {
            var path = CreateTempFile(Path.GetFileNameWithoutExtension(filePath) + "_", Path.GetExtension(filePath));
            File.Copy(filePath, path, true);
            return path;
        }

        /// <summary>
        /// Deletes a raw file and its header; either may be missing or null.
        /// </summary>
        public static void DeleteRawFiles(string rawPath, string headerPath)
        {
            foreach (var path in new[] { rawPath, headerPath })
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        /// <summary>
        /// Moves the file into the folder, creating the folder, and replaces a file of the same name.
        /// </summary>
        public static void MoveFileToFolder(string filePath, string folder)
        {
            Directory.CreateDirectory(folder);
            File.Move(filePath, Path.Combine(folder, Path.GetFileName(filePath)), true);
        }
    }
}
