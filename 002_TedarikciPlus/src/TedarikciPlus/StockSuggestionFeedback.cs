/*
 * Keeps rejected stock suggestion keys and an installation id in a JSON file under the account
 * directory. The constructor loads it once, logging read or parse failures by type name and
 * keeping an empty set with a fresh id. Set writes a changed copy to disk before swapping it in
 * memory.
 */
using System.IO;
using System.Text.Json;

namespace TedarikciPlus;

/// <summary>Persistent rejection list for stock-code suggestions.</summary>
internal sealed class StockSuggestionFeedback
{
    private readonly string path = Path.Combine(AccountStore.DirectoryPath, "rejected-stock-suggestions.json");

    private sealed record SavedFeedback(Guid Installation, HashSet<StockSuggestionKey> Rejected);

    private HashSet<StockSuggestionKey> rejected = [];

    /// <summary>
    /// A fresh id lives only in memory until a Set persists it.
    /// </summary>
    internal Guid Installation { get; private set; } = Guid.NewGuid();

    internal StockSuggestionFeedback()
    {
        try
        {
            if (!File.Exists(path)) return;
            var saved = JsonSerializer.Deserialize<SavedFeedback>(File.ReadAllBytes(path));
            if (saved is not null)
            {
                Installation = saved.Installation == Guid.Empty ? Guid.NewGuid() : saved.Installation;
                rejected = saved.Rejected ?? [];
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            System.Diagnostics.Trace.TraceWarning("Stock suggestion feedback: {0}", e.GetType().Name);
        }
    }

    internal bool Contains(StockSuggestionKey key) => rejected.Contains(key);

    internal IReadOnlyList<StockSuggestionKey> Rejected =>
        rejected.OrderBy(static item => item.Query).ThenBy(static item => item.StockCode).ToArray();

    internal void Set(StockSuggestionKey key, bool hide)
    {
        var next = new HashSet<StockSuggestionKey>(rejected);
        // Adding a present key or removing an absent one writes nothing.
        if (hide ? !next.Add(key) : !next.Remove(key)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(
                temp,
                JsonSerializer.SerializeToUtf8Bytes(new SavedFeedback(Installation, next)));
            File.Move(temp, path, true);
            // Memory is replaced only after the move succeeds, so a failed write leaves it
            // matching the file.
            rejected = next;
        }
        finally
        {
            // After a successful move the temp file is gone and this delete does nothing.
            File.Delete(temp);
        }
    }
}
