/*
 * Builds unique scratch file paths in the "Temp" folder under the Windows directory, copies an
 * external tool's output out of that folder, and deletes scratch files, logging file-system
 * failures as warnings. GetTempFilePath relies on GetScratchDirectory to create the folder first.
 * TryCopyToolOutput always hands its source to DeleteScratchFile afterwards, whether the copy
 * succeeded, found no file, or threw.
 */
using System;
using System.IO;
using NLog;

namespace App.Files
{

    public static class ScratchFiles
    {
        private static readonly Logger Log;

        public static string GetTempFilePath(string fileName)
        {
            // Path.GetFileName drops any directory part, so "..\out\report.txt" becomes
            // "report.txt" and the result stays inside the scratch folder; input ending in a
            // separator yields an empty name and is rejected.
            string safeFileName = Path.GetFileName(fileName);
            if (string.IsNullOrWhiteSpace(safeFileName))
            {
                throw new ArgumentException("'" + fileName + "' does not contain a valid file name", "fileName");
            }
            // The GUID in "N" format (32 hex digits) plus an underscore keeps paths distinct when
            // callers pass the same file name repeatedly.
            return Path.Combine(GetScratchDirectory(), $"{Guid.NewGuid():N}_{safeFileName}");
        }

        public static string GetScratchDirectory()
        {
            string profilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
            try
            {
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(profilesPath);
            }
            catch (Exception ex)
            {
                // A failure is only logged and the path is still returned, so the error shows up
                // later when something is written there.
                Log.Warn(ex, "Couldn't ensure scratch directory " + profilesPath + " exists");
            }
            return profilesPath;
        }

        public static bool TryCopyToolOutput(string sourcePath, string destinationPath)
        {
            try
            {
                if (!File.Exists(sourcePath))
                {
                    Log.Warn("External tool produced no output at " + sourcePath + ", skipping " + Path.GetFileName(destinationPath));
                    return false;
                }
                // An existing destination file is replaced.
                File.Copy(sourcePath, destinationPath, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Couldn't copy tool output " + sourcePath + " to " + destinationPath);
                return false;
            }
            finally
            {
                // The finally block runs on all three exits, so the tool's output file is removed
                // even when it could not be copied.
                DeleteScratchFile(sourcePath);
            }
        }

        public static void DeleteScratchFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Couldn't delete scratch file " + path);
            }
        }
        static ScratchFiles()
        {
            Log = global::NLog.LogManager.GetCurrentClassLogger();
        }
    }

}
