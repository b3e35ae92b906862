using System.Windows.Media.Imaging;

namespace TedarikciPlus;

public sealed partial record PartOffer
{
    /// <summary>
    /// Supplier-distributed catalogue photo.
    /// </summary>
    public BitmapSource? ProductImage { get; init; }

    /// <summary>
    /// Precise thumbnail/preview/full-size state. A product page still adds
    /// its structured technical/document evidence when it is explicitly
    /// opened; nothing here is inferred from an ambiguous stock sentence.
    /// </summary>
    public ProductPhoto? Photo { get; init; }

    /// <summary>True when a product inspection is likely to show a photo,
    /// technical sheet, or document even if no exact row reference exists.
    /// </summary>
    public bool CanInspectProductPhoto =>
        HasCopyableStockCode || (Photo?.CanOpen ?? false);

    /// <summary>Shows the row's own catalogue photo when loading a photo found none.</summary>
    internal void SyncPhoto()
    {
        if (Photo is { Image: null } photo && ProductImage is { } image) photo.Set(image, ProductImageAddress);
    }
}
