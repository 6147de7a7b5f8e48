using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace DorlaTor.Imaging;

public interface IImageLoader
{
	Task<BitmapImage> LoadImageAsync(string path);
	/// <summary>
	/// The token lets callers abandon a preload batch partway through.
	/// </summary>
	Task PreloadImagesAsync(IEnumerable<string> paths, CancellationToken cancellationToken);
	BitmapImage LoadImage(string path);
	/// <summary>The flag image of a location key (the skin's flag of that name).</summary>
	BitmapImage GetLocationFlag(string key);
}
