/*
 * Declares loading WPF bitmap images from paths, synchronously or asynchronously, plus preloading
 * a batch of paths.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace App.ImageLoading
{
    public interface IImageLoader
    {
        Task<BitmapImage> LoadImageAsync(string path);

        Task PreloadImagesAsync(IEnumerable<string> paths);

        BitmapImage LoadImage(string path);
    }
}
