/*
 * Holds decoded product images in memory, keyed by account, credentials, portal, code, brand and
 * revision. Find returns an entry only while it is under 30 minutes old, and drops older ones.
 * Save caps both the entry count and an estimated 32 MiB total by evicting the oldest-saved
 * entries first.
 */
using System.Windows.Media.Imaging;

namespace TedarikciPlus;

/// <summary>Ürün görselleri için oturumluk küçük bir bellek önbelleği.</summary>
internal sealed class ProductPhotoCache(int capacity = 64)
{
    private int limit = capacity;
    private readonly Dictionary<Key, Entry> entries = new();

    internal sealed record Key(Guid Account, Guid Credentials, string Portal, string Code, string Brand, int Revision = 0);
    internal sealed record Entry(BitmapSource Image, Uri Address, DateTimeOffset Saved);

    internal Entry? Find(Key key)
    {
        if (!entries.TryGetValue(key, out var entry))
            return null;
        if (DateTimeOffset.UtcNow - entry.Saved < TimeSpan.FromMinutes(30))
            return entry;
        entries.Remove(key);
        return null;
    }

    internal void Save(Key key, BitmapSource image, Uri address)
    {
        if (limit <= 0)
            return;
        var bytes = EstimatedBytes(image);
        if (bytes > 32L * 1024 * 1024)
            return;
        // A new key at the limit evicts one entry, but replacing an existing key does not.
        if (entries.Count >= limit && !entries.ContainsKey(key))
            entries.Remove(entries.MinBy(item => item.Value.Saved).Key);
        // Removing the old image first keeps it out of the size total below.
        entries.Remove(key);
        while (entries.Count > 0 && entries.Values.Sum(entry => EstimatedBytes(entry.Image)) + bytes > 32L * 1024 * 1024)
            entries.Remove(entries.MinBy(item => item.Value.Saved).Key);
        entries[key] = new Entry(image, address, DateTimeOffset.UtcNow);
    }

    internal static long EstimatedBytes(BitmapSource bitmap)
    {
        // A 100×50 Bgra32 image is 100 × 50 × 4 = 20,000 bytes. Sub-byte formats are counted as at
        // least 1 byte per pixel.
        return (long)bitmap.PixelWidth * bitmap.PixelHeight * Math.Max(1, (bitmap.Format.BitsPerPixel + 7) / 8);
    }
}
