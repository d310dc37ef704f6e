using PdfSharpCore.Fonts;

namespace Brilelor.Windows.Infrastructure;

/// <summary>
/// Resolves the fonts the PDF renderer asks for (Courier New, Arial) to the Windows font files under
/// Windows and to the DejaVu files of Debian fonts-dejavu-core elsewhere.
/// </summary>
public sealed class DejaVuFontResolver : IFontResolver
{
    public static readonly DejaVuFontResolver Instance = new();

    private const string DejaVuDirectory = "/usr/share/fonts/truetype/dejavu";

    // Face name -> (Windows file, DejaVu file).
    private static readonly IReadOnlyDictionary<string, (string Windows, string DejaVu)> Faces =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            ["mono"] = ("cour.ttf", "DejaVuSansMono.ttf"),
            ["mono-bold"] = ("courbd.ttf", "DejaVuSansMono-Bold.ttf"),
            ["sans"] = ("arial.ttf", "DejaVuSans.ttf"),
            ["sans-bold"] = ("arialbd.ttf", "DejaVuSans-Bold.ttf")
        };

    public string DefaultFontName => "Arial";

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var family = familyName.Contains("Courier", StringComparison.OrdinalIgnoreCase)
            || familyName.Contains("Mono", StringComparison.OrdinalIgnoreCase) ? "mono" : "sans";
        return new FontResolverInfo(isBold ? family + "-bold" : family);
    }

    public byte[] GetFont(string faceName)
    {
        var (windows, dejaVu) = Faces[faceName];
        var windowsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), windows);
        return File.ReadAllBytes(OperatingSystem.IsWindows() && File.Exists(windowsPath)
            ? windowsPath
            : Path.Combine(DejaVuDirectory, dejaVu));
    }
}
