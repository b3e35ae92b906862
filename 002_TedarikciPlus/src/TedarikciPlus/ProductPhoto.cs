using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace TedarikciPlus;

/// <summary>The product photo a strip shows, with the address it can be opened from. A change of
/// <see cref="Image"/> is announced only when a different image is set.</summary>
public sealed class ProductPhoto : INotifyPropertyChanged
{
    internal ProductPhoto(BitmapSource image, Uri? address) { Image = image; Address = address; }
    public BitmapSource Image { get; private set; }
    // Shown where a product has no photo: missing art is a blank image.
    public static BitmapSource Placeholder { get; } = BlankImage();
    private static BitmapSource BlankImage()
    {
        // Four zero bytes give one fully transparent pixel; the stride is 4 bytes.
        var image = BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[4], 4);
        // Once frozen, the image can be shared across threads.
        image.Freeze();
        return image;
    }
    internal Uri? Address { get; private set; }
    public bool CanOpen => Image is not null || Address is not null;

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Set(BitmapSource image, Uri? address)
    {
        // Setting the same instance raises no Image change.
        if (image is not null && !ReferenceEquals(Image, image))
        {
            Image = image;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
        }
        // A null address keeps the previous one.
        Address = address ?? Address;
        // CanOpen is announced on every Set, even when the image is unchanged.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanOpen)));
    }
}
