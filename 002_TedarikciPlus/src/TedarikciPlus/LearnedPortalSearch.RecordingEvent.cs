/*
 * Declares, inside LearnedPortalSearch, an immutable positional record for one recorded event and
 * a private struct holding two string forms of text.
 */
namespace TedarikciPlus;

internal static partial class LearnedPortalSearch {
    internal sealed record RecordingEvent(
        string Id,
        string Kind,
        string Route,
        PortalSearchStep Step,
        Controls Controls,
        string Sample,
        Snapshot Before,
        bool HasQuery,
        long Started);

    /// <summary>
    /// Auto layout leaves the runtime free to order the two string fields.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct SearchText {
        public string normalized;
        public string compact;
    }
}
