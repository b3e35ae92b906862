using System.IO;
using System.Text.Json;

namespace TedarikciPlus;

internal sealed partial class ContinuousSearchLearning
{
    // Sends one outbox file and deletes it once the database or the learning API has it. A file that can no longer
    // be read is dropped, so that it can't hold up the files behind it.
    private async Task SendAsync(string file, CancellationToken token)
    {
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(file, token); }
        catch (FileNotFoundException) { return; }
        try
        {
            switch (Path.GetExtension(file))
            {
                case ".feedback":
                    using (var feedback = JsonDocument.Parse(bytes))
                        await memory.SendFeedbackAsync(feedback.RootElement.GetProperty("action").GetString()!,
                            feedback.RootElement.GetProperty("payload"), token);
                    break;
                case ".pending":
                    // An empty or null array still counts as delivered, and the file is deleted.
                    await memory.WriteAsync(JsonSerializer.Deserialize<ProductObservation[]>(bytes) ?? [], token);
                    break;
                case ".evidence":
                    await memory.WriteEvidenceAsync(JsonSerializer.Deserialize<StockPatternEvidence[]>(bytes) ?? [], token);
                    break;
            }
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException)
        {
            Warn(error);
        }
        // Files with any other extension are deleted too.
        File.Delete(file);
    }
}
