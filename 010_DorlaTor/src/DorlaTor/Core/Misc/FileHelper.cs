using System.IO;

namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// File reads, writes and copies that share the file with other processes: a log another
    /// process still writes can be copied, and a file open elsewhere can be read.
    /// </summary>
    public static class FileHelper
    {
        public static string ReadAllText(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Writes the text (UTF-8), replacing the file; others may read it meanwhile.
        /// </summary>
        public static void WriteAllText(string path, string contents)
        {
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream);
            writer.Write(contents);
        }

        /// <summary>
        /// Copies a file that another process may hold open for writing, replacing the destination.
        /// </summary>
        public static void SharedFileCopy(string source, string destination)
        {
            using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var output = new FileStream(destination, FileMode.Create, FileAccess.Write);
            input.CopyTo(output);
        }
    }
}
