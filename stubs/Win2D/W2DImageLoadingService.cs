// Stand-in for Microsoft.Maui.Graphics.Win2D, Windows' image renderer, which is not served for
// this machine. It decodes nothing: FromStream refuses, so PhotoProduit keeps its own path that
// copies the picked photo unchanged.
namespace Microsoft.Maui.Graphics.Win2D;

public class W2DImageLoadingService : IImageLoadingService
{
    public IImage FromStream(Stream stream, ImageFormat format = ImageFormat.Png)
        => throw new NotSupportedException("Win2D n'est disponible que sous Windows.");
}
