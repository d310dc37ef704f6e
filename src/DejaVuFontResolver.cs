using PdfSharpCore.Fonts;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Resolves the fonts the PDF renderer asks for (Courier New, Arial) to the DejaVu files of Debian
/// fonts-dejavu-core.
/// </summary>
public sealed class DejaVuFontResolver : IFontResolver
{
    public static readonly DejaVuFontResolver Instance = new();

    private const string DejaVuDirectory = "/usr/share/fonts/truetype/dejavu";

    private static readonly IReadOnlyDictionary<string, string> Faces =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["mono"] = "DejaVuSansMono.ttf",
            ["mono-bold"] = "DejaVuSansMono-Bold.ttf",
            ["sans"] = "DejaVuSans.ttf",
            ["sans-bold"] = "DejaVuSans-Bold.ttf"
        };

    public string DefaultFontName => "Arial";

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var family = familyName.Contains("Courier", StringComparison.OrdinalIgnoreCase)
            || familyName.Contains("Mono", StringComparison.OrdinalIgnoreCase) ? "mono" : "sans";
        return new FontResolverInfo(isBold ? family + "-bold" : family);
    }

    public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(DejaVuDirectory, Faces[faceName]));
}
