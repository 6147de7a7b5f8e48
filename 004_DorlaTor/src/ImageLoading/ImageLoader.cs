/*
 * Loads images for WPF as frozen BitmapImage objects, either from pack resources or from a URI.
 * LoadImageAsync starts on the UI dispatcher and tries the shared image cache unless noCache is
 * set. Otherwise it downloads with HttpClient and stores the bytes in the cache before decoding.
 * Failed downloads are retried through the dispatcher and finally replaced by a transparent pixel
 * image, as are decoding failures via CreateBitmapSafe. The result goes to the onComplete callback
 * rather than being returned.
 */
using Dispatching;
using ImageCaching;
using NLog;
using PackResources;
using DorlaTor;
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace ImageLoading
{
    public static class ImageLoader
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadImageAsync(Uri uri, Action<BitmapImage> onComplete, int maxRetries = 2, bool noCache = false)
        {
            // The delegate receives itself as its first argument, so a retry can queue the same
            // closure again with a higher retry number.
            Action<Delegate, int> e = null;
            e = delegate(Delegate self, int retryNumber)
            {
                Stream imgStream = null;
                // A null URI goes straight to the transparent pixel and skips both the cache and
                // the network.
                if (uri == null)
                {
                    imgStream = GetTransparentPixelStream();
                }
                ImageCache imageCache = WpfApplication.GetInstance().GetServiceHub().ImagesCache;
                if (imgStream == null && !noCache)
                {
                    try
                    {
                        // A failed cache read is only logged, and the code falls through to
                        // downloading.
                        imgStream = imageCache.LoadFromCache(uri);
                    }
                    catch (Exception)
                    {
                        Logger.Warn("Failed to get image from the cache: " + uri);
                    }
                }
                if (imgStream == null)
                {
                    HttpClient httpClient = new HttpClient();
                    // The continuation uses ContinueWith's default scheduler rather than the
                    // dispatcher, so after a download onComplete may run on a pool thread. The
                    // bitmap is frozen, which lets it cross threads.
                    httpClient.GetStreamAsync(uri).ContinueWith(delegate(System.Threading.Tasks.Task<Stream> t)
                    {
                        if (t.Exception != null || t.IsCanceled)
                        {
                            httpClient.Dispose();
                            // retryNumber starts at 0, so with the default maxRetries of 2 a URI
                            // is tried three times before giving up. Each retry also checks the
                            // cache again.
                            if (retryNumber < maxRetries)
                            {
                                UiDispatcher.UiThread.Dispatcher.BeginInvoke(self, self, retryNumber + 1);
                                return;
                            }
                            // A cancelled download carries no exception, so it completes with the
                            // transparent image without logging.
                            if (t.Exception != null)
                            {
                                Logger.Error(t.Exception, "Failed to download image from: " + uri, new object[0]);
                            }
                            onComplete(CreateTransparentBitmap());
                            return;
                        }
                        // The response is copied into memory so that the network stream and the
                        // client can be disposed before decoding.
                        imgStream = new MemoryStream();
                        t.Result.CopyTo(imgStream);
                        t.Result.Dispose();
                        httpClient.Dispose();
                        if (!noCache)
                        {
                            // CopyTo left the position at the end, so the stream is rewound before
                            // saving.
                            imgStream.Seek(0L, SeekOrigin.Begin);
                            imageCache.SaveToCache(uri.OriginalString, imgStream);
                        }
                        // Saving reads the stream to its end, so it is rewound again before
                        // decoding.
                        imgStream.Seek(0L, SeekOrigin.Begin);
                        BitmapImage downloadedBitmap = CreateBitmapSafe(imgStream, "Failed to create the bitmap for " + uri);
                        onComplete(downloadedBitmap);
                    });
                    return;
                }
                BitmapImage cachedBitmap = CreateBitmapSafe(imgStream, "Failed to create the bitmap from cache for " + uri);
                onComplete(cachedBitmap);
            };
            UiDispatcher.UiThread.Dispatcher.BeginInvoke(e, e, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static BitmapImage LoadPackImage(string path)
        {
            Uri uri = PackImageConverter.BuildPackUri(path);
            StreamResourceInfo resourceStream = Application.GetResourceStream(uri);
            // Yields null when GetResourceStream returns no resource info for the built pack URI.
            if (resourceStream != null)
            {
                return CreateBitmapSafe(resourceStream.Stream, "Failed to create bitmap for " + uri);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BitmapImage CreateBitmapSafe(Stream stream, string errLogMessage)
        {
            try
            {
                return CreateBitmap(stream);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, errLogMessage, new object[0]);
                return CreateTransparentBitmap();
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BitmapImage CreateBitmap(Stream stream)
        {
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the source stream is not needed
            // afterwards. Freeze makes the bitmap immutable and usable from other threads.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.CreateOptions = (BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile);
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            return bitmapImage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BitmapImage CreateTransparentBitmap()
        {
            return CreateBitmap(GetTransparentPixelStream());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Stream GetTransparentPixelStream()
        {
            // Each call opens a new stream on the resource, so every caller gets its own position.
            return Application.GetResourceStream(PackImageConverter.BuildPackUri("/Images/transparent-pixel.png")).Stream;
        }
    }
}
