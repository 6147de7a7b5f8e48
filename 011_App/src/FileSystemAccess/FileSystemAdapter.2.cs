using System.IO;

namespace FileSystemAccess
{
    internal class FileSystemAdapter : FileSystemBase
    {
        /// <summary>
        /// Thin pass-through wrappers over System.IO. Exceptions from the framework reach the
        /// caller unchanged.
        /// </summary>
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }
        public void DeleteFile(string path)
        {
            File.Delete(path);
        }
        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }
        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
        public string ReadFileText(string path)
        {
            return File.ReadAllText(path);
        }
        public void WriteFileText(string path, string contents)
        {
            File.WriteAllText(path, contents);
        }
        public void CopyFile(string sourcePath, string destinationPath, bool overwrite)
        {
            File.Copy(sourcePath, destinationPath, overwrite);
        }
        public void DeleteDirectory(string path, bool recursive)
        {
            Directory.Delete(path, recursive);
        }
        /// <summary>
        /// Deletes recursively, and does nothing when the directory is absent. The check and the
        /// delete are separate steps, so a directory removed in between still makes the delete
        /// throw.
        /// </summary>
        public void DeleteDirectoryIfExists(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }
}
