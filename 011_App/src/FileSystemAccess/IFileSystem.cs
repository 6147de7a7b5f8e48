namespace FileSystemAccess
{
    /// <summary>
    /// The file system behind an interface so callers can substitute it (FileSystemAccess.FileSystemAdapter
    /// is the System.IO one): the members its callers use.
    /// </summary>
    public interface IFileSystem
    {
        void DeleteFile(string path);

        void WriteAllText(string path, string contents);

        void CopyFile(string sourcePath, string destinationPath, bool overwrite);

        void DeleteDirectory(string path, bool recursive);
    }
}
