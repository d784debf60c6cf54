/*
 * Narrow file-system abstraction over existence checks, directory creation, file deletion, file
 * length and text reads and writes. Callers depend on it so they can run against a substitute
 * implementation.
 */
namespace AppStream.Infrastructure
{
    internal interface IAppStreamFileSystem
    {
        bool FileExists(string path);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        void DeleteFile(string path);
        long GetFileLength(string path);
        string ReadAllText(string path);
        string ReadFirstLine(string path);
        void WriteAllText(string path, string value);
        void WriteLine(string path, string value);
    }
}
