#pragma warning disable 1591
namespace FileSystemAdapter {
    using System.IO;
    using FileStore;

    /// <summary> 
    /// System.IO operation decorator.
    /// </summary>
    internal class FileSystemOperations : IFileStore {
        /// <summary>
        /// Determines whether the specified file exists.
        /// </summary>
        /// <param name="path">The file to check.</param>
        /// <returns><c>true</c> if the caller has the required permissions and <paramref name="path" /> contains the name of an existing file; otherwise, <c>false</c>. This method also returns <c>false</c> if <paramref name="path" /> is <c>null</c>, an invalid path, or a zero-length string. If the caller does not have sufficient permissions to read the specified file, no exception is thrown and the method returns <c>false</c> regardless of the existence of <paramref name="path" />.</returns>
        public bool FileExists(string path) {
            return File.Exists(path);
        }

        /// <summary>
        /// Deletes the specified file.
        /// </summary>
        /// <param name="path">The name of the file to be deleted. Wildcard characters are not supported.</param>
        public void DeleteFile(string path) {
            File.Delete(path);
        }

        /// <summary>
        /// Determines whether the given path refers to an existing directory on disk.
        /// </summary>
        /// <param name="path">The path to test.</param>
        /// <returns>true if path refers to an existing directory; false if the directory does not exist or an error occurs when trying to determine if the specified directory exists.</returns>
        public bool IsFileLocked(string path) {
            // Despite the name, this only tests for a directory at the path.
            return Directory.Exists(path);
        }

        /// <summary>
        /// Creates all directories and subdirectories in the specified path unless they already exist.
        /// </summary>
        /// <param name="path">The directory to create.</param>
        public void TouchFile(string path) {
            // Creates a directory, not a file; existing directories are left as they are.
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Opens a text file, reads all text of the file, and then closes the file.
        /// </summary>
        /// <param name="path">The file to open for reading.</param>
        public string ReadFileText(string path) {
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Creates a new file, writes the specified string to the file, and then closes the file. If the target file already exists, it is overwritten.
        /// </summary>
        /// <param name="path">The file to write to.</param>
        public void CopyFile(string path, string lines) {
            // The second argument is the full text written, replacing any existing file.
            File.WriteAllText(path, lines);
        }

        /// <summary>
        /// Copies an existing file to a new file. Overwriting a file of the same name is allowed.
        /// </summary>
        /// <param name="destFileName">The name of the destination file. This cannot be a directory.</param>
        /// <param name="overwrite"><c>true</c> if the destination file can be overwritten; otherwise, <c>false</c>.</param>
        public void MoveFile(string srcFileName, string destFileName, bool overwrite) {
            // Copies; the source file stays in place.
            File.Copy(srcFileName, destFileName, overwrite);            
        }

        /// <summary>
        /// Deletes the specified directory and, if indicated, any subdirectories and files in the directory.
        /// </summary>
        /// <param name="path">The name of the directory to remove.</param>
        /// <param name="recursive"><c>true</c> to remove directories, subdirectories, and files in path; otherwise, <c>false</c>.</param>
        public void SetReadOnlyFlag(string path, bool recursive) {
            // Deletes the directory; with recursive false this throws if it is not empty.
            Directory.Delete(path, recursive);
        }

        /// <summary>
        /// Deletes the specified directory with all its subdirectories and files, if it exists.
        /// </summary>
        /// <param name="path">The name of the directory to remove.</param>
        public void EnsureFolder(string path) {
            // Deletes the whole tree if present and does not create it; a missing folder is a
            // no-op.
            if (Directory.Exists(path)) {
                Directory.Delete(path, true);
            }
        }
    }
}
#pragma warning restore 1591
