/*
 * Builds two vector logo images once, when the class is first used. One is drawn entirely in white
 * and the other uses three fixed brand brushes. Create draws everything into one DrawingGroup on a
 * fixed 1160×850 canvas: filled paths first, then three discs with a shape cut out of each, then
 * the wordmark and tagline centred across the width. The drawing and the image are then frozen, so
 * both static properties hand out immutable, shareable objects.
 */
using System.Windows;
using System.Windows.Media;
using System.Globalization;
using System.IO;

namespace TedarikciPlus;

public static class BrandArtwork
{
    public static DrawingImage WhiteLogo { get; } = Create(true);
    public static DrawingImage ColorLogo { get; } = Create(false);

    private static DrawingImage Create(bool monochrome)
    {
        SolidColorBrush blue = Brush("#063C58");
        SolidColorBrush mint = Brush("#009E9E");
        SolidColorBrush muted = Brush("#496D7A");
        DrawingGroup drawing = new();
        using (DrawingContext dc = drawing.Open())
        {
            // This transparent rectangle pins the drawing bounds to 1160×850, so the image keeps
            // that size and the centring sums below stay valid whatever extent the shapes have.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 1160, 850));
            // Each path is parsed from mini-language data, and in monochrome mode its fill is
            // replaced by white.
            void Path(string data, Brush fill) => dc.DrawGeometry(monochrome ? Brushes.White : fill, null, Geometry.Parse(data));
            Path("M348,201 Q377,158 423,126 L433,140 Q390,171 362,214 Z M347,302 Q337,327 345,356 L330,358 Q320,328 331,300 Z M402,390 Q435,320 482,276 L495,288 Q448,336 420,402 Z M410,245 Q447,240 481,245 L482,260 Q447,256 410,261 Z M484,181 L499,220 L485,225 L471,186 Z", muted);
            Path("M546,87 Q605,64 643,67 L704,67 L694,113 L550,113 Z M432,431 L707,431 Q651,468 606,479 L440,479 Q411,478 399,467 Z M780,204 L825,202 L810,337 Q789,373 761,395 Z", blue);
            Path("M531,326 Q531,319 539,317 L580,304 Q589,302 589,311 L582,402 L525,402 Z M606,276 Q607,269 615,267 L657,252 Q666,250 665,260 L654,402 L597,402 Z M683,229 Q684,222 692,220 L734,205 Q743,202 741,214 L725,402 L668,402 Z", muted);
            Path("M843,148 C1009,378 676,638 388,497 C666,581 941,379 843,148 Z M804,0 L847,0 Q854,0 852,9 L842,66 L899,66 Q908,66 906,76 L900,113 Q899,122 890,122 L830,122 L819,177 Q817,185 810,185 L767,185 Q758,185 760,176 L770,122 L714,122 Q706,122 708,113 L715,76 Q716,66 725,66 L781,66 L792,10 Q793,0 804,0 Z", mint);
            // Each tuple gives a disc centre and a radius.
            foreach ((double x, double y, double size) in new[] { (486d, 100d, 67d), (338d, 243d, 65d), (366d, 413d, 64d) })
            {
                // The shape data is laid out around the origin. Clone returns an unfrozen copy, so
                // each pass can set its own Transform without touching a shared geometry.
                Geometry clock = Geometry.Parse("M-45,-15 L0,-40 L45,-15 L45,29 L28,29 L28,-5 L-28,-5 L-28,29 L-45,29 Z M-20,7 L-3,7 L-3,29 L-20,29 Z M3,7 L20,7 L20,29 L3,29 Z").Clone();
                clock.Transform = new TranslateTransform(x, y);
                // Exclude subtracts the translated shape from the disc, leaving it as a hole.
                CombinedGeometry endpoint = new(GeometryCombineMode.Exclude, new EllipseGeometry(new Point(x, y), size, size), clock);
                dc.DrawGeometry(monochrome ? Brushes.White : blue, null, endpoint);
            }
            Typeface wordType = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            var wordmark = new FormattedText("TedarikçiPlus", CultureInfo.GetCultureInfo("tr-TR"), FlowDirection.LeftToRight, wordType, 166, monochrome ? Brushes.White : blue, 1);
            // Characters 9 to 12 of the wordmark are "Plus" (T=0 … ç=7, i=8, P=9), so only that
            // suffix is recoloured.
            if (!monochrome) wordmark.SetForegroundBrush(mint, 9, 4);
            // The text is centred by offsetting it by half the unused width. For example, a
            // 760-wide wordmark starts at x=200, with its top at y=554.
            dc.PushTransform(new TranslateTransform((1160 - wordmark.Width) / 2, 554));
            dc.DrawText(wordmark, new Point());
            dc.Pop();
            var tagline = new FormattedText("Tüm tedarikçiler tek panelde!", CultureInfo.GetCultureInfo("tr-TR"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), 49, monochrome ? Brushes.White : muted, 1);
            dc.DrawText(tagline, new Point((1160 - tagline.Width) / 2, 780));
        }
        // Freezing makes the drawing immutable before it is wrapped and handed out from the static
        // properties.
        drawing.Freeze();
        DrawingImage image = new(drawing);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Brushes are parsed from hex strings and frozen, so the same instances can sit inside the
    /// frozen drawing.
    /// </summary>
    private static SolidColorBrush Brush(string color) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }
}
