/*
 * Hides the file operations the client needs behind IAppStreamFileSystem, with each member
 * forwarding directly to the matching System.IO call and adding no checks or error handling of its
 * own.
 */
using System.IO;

namespace AppStream.Infrastructure
{
    internal sealed class AppStreamFileSystem : IAppStreamFileSystem
    {
        public bool FileExists(string path) => File.Exists(path);
        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public long GetFileLength(string path)
        {
            // FileInfo.Length throws FileNotFoundException when the path does not exist, rather
            // than returning zero.
            return new FileInfo(path).Length;
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Returns null for an empty file, because StreamReader.ReadLine returns null at end of
        /// stream.
        /// </summary>
        public string ReadFirstLine(string path)
        {
            using var reader = new StreamReader(path);
            return reader.ReadLine();
        }

        public void WriteAllText(string path, string value)
        {
            File.WriteAllText(path, value);
        }

        /// <summary>
        /// Creates or overwrites the file and writes the value followed by a line terminator,
        /// unlike WriteAllText, which writes the text as given.
        /// </summary>
        public void WriteLine(string path, string value)
        {
            using var writer = new StreamWriter(path);
            writer.WriteLine(value);
        }
    }
}
