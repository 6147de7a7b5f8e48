/*
 * Keeps images as files in the directory that AppPathProvider.B41D0sMrud returns for
 * "ImagesCache", naming each file after the last segment of the URI's original string. SaveToCache
 * writes a stream there, TryReadFromCache returns an in-memory copy or null, and ClearCache
 * deletes the whole directory. No index is kept, so the file system is the only shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using System.Runtime.CompilerServices;
using Storage;

namespace ImageCaching
{
    public class ImageCache
    {
        public static readonly Logger Logger;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveToCache(Uri uri, Stream stream)
        {
            try
            {
                string text = AppPathProvider.B41D0sMrud("ImagesCache");
                Directory.CreateDirectory(text);
                // Only the file name survives. URIs on different hosts or paths that end in the
                // same name therefore share one cache file.
                string fileName = Path.GetFileName(uri.OriginalString);
                // Create truncates an existing file, so a shorter image written over a longer one
                // replaces it whole.
                using (FileStream fileStream = File.Open(Path.Combine(text, fileName), FileMode.Create, FileAccess.Write))
                {
                    // Copying starts at the stream's current position, so a caller that has
                    // already read the stream must rewind it first.
                    stream.CopyTo(fileStream);
                }
            }
            catch (Exception arg)
            {
                // Any failure here is logged with the URI and swallowed, so a failed write does
                // not reach the caller.
                Logger.Warn(arg, "Unexpected exception while caching the image: " + uri, new object[0]);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Stream TryReadFromCache(Uri uri)
        {
            string imagesCachePath = AppPathProvider.B41D0sMrud("ImagesCache");
            if (!Directory.Exists(imagesCachePath))
            {
                return null;
            }
            string fileName = Path.GetFileName(uri.OriginalString);
            string text = Path.Combine(imagesCachePath, fileName);
            if (!File.Exists(text))
            {
                return null;
            }
            // The file is copied into memory and closed before returning, so no file handle stays
            // open while the image is decoded. The copy is rewound for the reader. Unlike saving,
            // read errors propagate to the caller.
            MemoryStream memoryStream = new MemoryStream();
            using (FileStream stream = File.OpenRead(text))
            {
                stream.CopyTo(memoryStream);
            }
            memoryStream.Seek(0L, SeekOrigin.Begin);
            return memoryStream;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearCache()
        {
            string imagesCachePath = AppPathProvider.B41D0sMrud("ImagesCache");
            if (!Directory.Exists(imagesCachePath))
            {
                return;
            }
            Directory.Delete(imagesCachePath, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ImageCache()
        {
            Logger = LogManager.GetCurrentClassLogger();
        }
    }
}
