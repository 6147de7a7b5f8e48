/*
 * Keeps downloaded images in an ImagesCache folder under the application-data directory, keyed by
 * the file-name part of the image address. SaveToCache writes a stream to that file, and
 * LoadFromCache hands the file's bytes back as a fresh in-memory stream, or null. RemoveOldFiles
 * deletes entries not written for over seven days, and each method catches and logs its own
 * exceptions instead of passing them on.
 */
using NLog;
using DorlaTor.Core;
using System;
using System.IO;
using System.Linq;

namespace ImageCaching
{
    public class ImageCache
    {
        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void SaveToCache(string url, Stream imageStream)
        {
            try
            {
                String cacheDirectory = DorlaTorProcess.GetAppDataDirectory("ImagesCache");
                // Creating a folder that already exists does nothing, so every save can call this
                // before writing.
                Directory.CreateDirectory(cacheDirectory);
                String fileName = Path.GetFileName(url);
                // FileMode.Create truncates an existing file of the same name, so a later image
                // whose address ends in the same file name replaces the earlier one.
                using (var output = File.Open(Path.Combine(cacheDirectory, fileName), FileMode.Create, FileAccess.Write))
                    imageStream.CopyTo(output);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Unexpected exception while caching the image: " + url);
            }
        }

        public Stream LoadFromCache(Uri uri)
        {
            try
            {
                String cacheDirectory = DorlaTorProcess.GetAppDataDirectory("ImagesCache");
                if (!Directory.Exists(cacheDirectory))
                    return null;
                String fileName = Path.GetFileName(uri.OriginalString);
                String filePath = Path.Combine(cacheDirectory, fileName);
                if (!File.Exists(filePath))
                    return null;
                // The whole file is copied into memory and closed before returning, so the caller
                // holds no file handle. Rewinding lets the caller read from the first byte.
                MemoryStream memoryStream = new MemoryStream();
                using (var input = File.OpenRead(filePath))
                    input.CopyTo(memoryStream);
                memoryStream.Seek(0, SeekOrigin.Begin);
                return memoryStream;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Unexpected exception while getting cache image: " + uri);
                return null;
            }
        }

        public void RemoveOldFiles()
        {
            String cachePath = DorlaTorProcess.GetAppDataDirectory("ImagesCache");
            if (!Directory.Exists(cachePath))
                return;
            try
            {
                // ToArray takes the full list before any delete runs. A file last written eight
                // days ago is older than now minus seven days and is removed; one written
                // yesterday stays. A failure on one file is logged and the loop continues.
                foreach (var file in Directory.EnumerateFiles(cachePath).Where(file => File.GetLastWriteTime(file) < DateTime.Now.AddDays(-7)).ToArray())
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "Unexpected exception while removing file from cache: " + file);
                    }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Unexpected exception while removing old files from cache");
            }
        }
    }
}
