using System.Text.RegularExpressions;

namespace TedarikciPlus;

/// <summary>
/// Cleans a text body of a usage capture. An HTML page is kept only as its bounded structure
/// (<see cref="HarHtmlStructure"/>); other text, such as a script, keeps its code with the account's
/// own values and token-like strings redacted.
/// </summary>
internal sealed class HarTextSanitizer(Func<string, string> scrub, Func<string, string>? resourceUrl = null)
{
    private static readonly Regex Tokens = new("[A-Za-z0-9_+/=-]{40,}|[a-fA-F0-9]{24,}",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    internal string Clean(string text, bool html = false) => html
        ? new HarHtmlStructure(scrub, resourceUrl ?? (_ => "redacted")).Parse(text).ToJsonString()
        : Tokens.Replace(scrub(text), HarSanitizer.Redacted);
}
