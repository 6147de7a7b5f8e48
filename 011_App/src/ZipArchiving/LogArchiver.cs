/*
 * Zips every file under a directory into a password-protected archive, then wraps that archive as
 * the single unencrypted entry of a second ZIP. The wrapper is moved to a fixed name beside the
 * inner archive without overwriting an existing file, and the inner archive is deleted.
 * ReplaceText must produce the file before NormalizeText is called on the same path, because
 * NormalizeText logs an error and returns if the file is missing. GetSafeHostName produces a
 * host-derived string that can be used in file names.
 */
namespace ZipArchiving
{
    using System;
    using System.IO;
    using ICSharpCode.SharpZipLib.Zip;
    using NLog;
    using ArchiveCore;
    using System.Net;

    public class LogArchiver : ITextUtilities
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// If the DNS lookup throws, fallbackName is used instead. Spaces become underscores and
        /// invalid file-name characters are removed, so "my pc" becomes "my_pc".
        /// </summary>
        public string GetSafeHostName(string fallbackName)
        {
            string name;
            try
            {
                name = Dns.GetHostName();
            }
            catch
            {
                name = fallbackName;
            }

            name = name.Replace(" ", "_");

            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c.ToString(), "");

            return name;
        }

        public void ReplaceText(string password, string zipFilePath, string sourceDirectory)
        {
            using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(zipFilePath)))
            {
                zipStream.SetLevel(9); // compression
                byte[] buffer = new byte[4096];

                string[] files = Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    // Entry names are relative to sourceDirectory, so subfolder structure is kept
                    // inside the archive.
                    ZipEntry entry = new ZipEntry(Path.GetRelativePath(sourceDirectory, file))
                    {
                        DateTime = DateTime.Now,
                        IsCrypted = true,
                    };

                    // The password is set before PutNextEntry so that this entry is encrypted with
                    // it.
                    zipStream.Password = password;
                    zipStream.PutNextEntry(entry);

                    using (FileStream fs = File.OpenRead(file))
                    {
                        int bytesRead;
                        // The loop ends after a read returns 0, and the final zero-length Write
                        // adds nothing.
                        do
                        {
                            bytesRead = fs.Read(buffer, 0, buffer.Length);
                            zipStream.Write(buffer, 0, bytesRead);
                        } while (bytesRead > 0);
                    }

                    zipStream.CloseEntry();
                }

                zipStream.Finish();
            }
        }

        public void NormalizeText(string zipFilePath)
        {
            byte[] buffer = new byte[4096];
            if (!File.Exists(zipFilePath))
            {
                Logger.Error($"The file {zipFilePath} does not exist.");
                return;
            }
            // For example, "logs.zip" gets the temporary wrapper path "logs.zip.outer.zip".
            string tmpOuterFilePath = zipFilePath + ".outer.zip";
            using (ZipOutputStream zipStream = new ZipOutputStream(File.Create(tmpOuterFilePath)))
            {
                // Level 2 favours speed, since the payload is already a compressed archive.
                zipStream.SetLevel(2);

                ZipEntry entry = new ZipEntry(Path.GetFileName(zipFilePath))
                {
                    DateTime = DateTime.Now,
                    IsCrypted = false,
                };
                zipStream.PutNextEntry(entry);

                using (FileStream fs = File.OpenRead(zipFilePath))
                {
                    int bytesRead;
                    do
                    {
                        bytesRead = fs.Read(buffer, 0, buffer.Length);
                        zipStream.Write(buffer, 0, bytesRead);
                    } while (bytesRead > 0);
                }

                zipStream.CloseEntry();
                zipStream.Finish();
            }

            RenameOuterArchive(zipFilePath, tmpOuterFilePath);
        }

        /// <summary>
        /// Tries the base name, then _1, _2 and so on until a free name is found. For example, if
        /// the base name and _1 exist, the file lands on _2.
        /// </summary>
        private void RenameOuterArchive(string zipFilePath, string newZipFilePath)
        {
            // GetDirectoryName returns null for a root path, and the empty fallback then makes
            // Combine give a bare file name.
            string directoryPath = Path.GetDirectoryName(zipFilePath) ?? string.Empty;
            string newFileName = "Contoso_HarmonySASE_Logs.zip";
            string newFilePath = Path.Combine(directoryPath, newFileName);
            int counter = 1;
            while (System.IO.File.Exists(newFilePath))
            {
                newFileName = $"Contoso_HarmonySASE_Logs_{counter}.zip";
                newFilePath = Path.Combine(directoryPath, newFileName);
                counter++;
            }
            System.IO.File.Move(newZipFilePath, newFilePath);
            System.IO.File.Delete(zipFilePath);
            Logger.Info($"Outer ZIP has been renamed to: {newFilePath}");
        }
    }
}
