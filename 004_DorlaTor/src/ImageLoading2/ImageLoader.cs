using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DorlaTor;
using DorlaTor.Imaging;
using ProgressContracts;

namespace ImageLoading2
{
    /// <summary>
    /// The service hub's image provider. Skin images come from the application's pack resources;
    /// location flags come from the image cache or are downloaded (ImageLoading.ImageLoader does
    /// both, with retries). Refreshing the cache downloads each flag once, through the throttled
    /// downloader.
    /// </summary>
    internal class ImageLoader : IImageLoader
    {
        private readonly IProgressRunner downloader;

        public ImageLoader(IProgressRunner downloader)
        {
            this.downloader = downloader;
        }

        public Task<BitmapImage> LoadImageAsync(string path)
        {
            var image = new TaskCompletionSource<BitmapImage>();
            ImageLoading.ImageLoader.LoadImageAsync(string.IsNullOrEmpty(path) ? null : new Uri(path, UriKind.RelativeOrAbsolute), image.SetResult);
            return image.Task;
        }

        public Task PreloadImagesAsync(IEnumerable<string> paths, CancellationToken cancellationToken)
        {
            return Task.WhenAll(paths.Where(path => !string.IsNullOrEmpty(path)).Distinct()
                .Select(path => downloader.RunWithProgressAsync(path, DownloadToCacheAsync, cancellationToken)));
        }

        public BitmapImage LoadImage(string path)
        {
            return ImageLoading.ImageLoader.LoadPackImage(path);
        }

        public BitmapImage GetLocationFlag(string key)
        {
            return LoadImage("/Skin/images/flags/" + key + ".png");
        }

        private static async Task DownloadToCacheAsync(string url, CancellationToken cancellationToken)
        {
            using var httpClient = new HttpClient();
            using var image = await httpClient.GetStreamAsync(url, cancellationToken);
            WpfApplication.GetInstance().GetServiceHub().ImagesCache.SaveToCache(url, image);
        }
    }
}
