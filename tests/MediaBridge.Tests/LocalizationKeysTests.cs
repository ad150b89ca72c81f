/*
 * Checks the localization dictionaries against the code. Every string key named in C# or XAML
 * under src must exist in English and Russian. Each translation must hold the English keys, apart
 * from allowed fallbacks, with the same numbered placeholders and no extra keys.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace MediaBridge.Tests;

public class LocalizationKeysTests
{
    /// <summary>
    /// Found by walking up from the test binary's folder to the solution file.
    /// </summary>
    private static readonly string SourceRoot = Path.Combine(FindRepositoryRoot(), "src");

    /// <summary>
    /// String keys named literally in code and XAML; brush keys belong to the themes.
    /// </summary>
    private static readonly Regex[] KeyPatterns =
    [
        new(@"\b(?:Get|Format)\(\s*""(\w+)"""),
        new(@"SetResourceReference\([^,()]+,\s*""(\w+)"""),
        new(@"\{DynamicResource\s+(\w+)\s*\}")
    ];

    [Theory]
    [InlineData("en")]
    [InlineData("ru")]
    public void EveryKeyUsedInSourceIsInDictionary(string language)
    {
        var strings = LoadStrings(language);
        // Reads every .cs and .xaml file under src; keys ending in Brush are skipped and each
        // missing key is listed once.
        var missing = Directory.EnumerateFiles(SourceRoot, "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".cs") || path.EndsWith(".xaml"))
            .SelectMany(path => KeyPatterns.SelectMany(pattern => pattern.Matches(File.ReadAllText(path))))
            .Select(match => match.Groups[1].Value)
            .Where(key => !key.EndsWith("Brush") && !strings.ContainsKey(key))
            .Distinct()
            .ToArray();

        Assert.Empty(missing);
    }

    /// <summary>
    /// Error, diagnostic and journal texts may fall back to English in the ten other languages;
    /// Russian, the last fallback, holds every key.
    /// </summary>
    private static readonly string[] EnglishFallbackPrefixes =
        ["Afc", "Shell", "Journal", "Msi", "UsbDeviceListFailed", "IPhoneUsbOpenFailed", "UnknownError"];

    [Theory]
    [InlineData("ru")]
    [InlineData("th")]
    [InlineData("id")]
    [InlineData("de")]
    [InlineData("fr")]
    [InlineData("es")]
    [InlineData("zh")]
    [InlineData("ja")]
    [InlineData("hy")]
    [InlineData("ka")]
    [InlineData("az")]
    public void TranslationHoldsEnglishKeysWithTheirPlaceholders(string language)
    {
        var english = LoadStrings("en");
        var translation = LoadStrings(language);

        // An English key may be absent only outside Russian and only if it starts with a fallback
        // prefix.
        Assert.Empty(english.Keys.Where(key => !translation.ContainsKey(key) &&
            (language == "ru" || !EnglishFallbackPrefixes.Any(key.StartsWith))));
        // A translation may add no key and must use the same placeholder indexes; {0} and {1} in
        // English against only {0} fails.
        Assert.Empty(translation.Keys.Where(key => !english.ContainsKey(key) ||
            Placeholders(english[key]) != Placeholders(translation[key])));
    }

    /// <summary>
    /// Compares indexes only, ignoring formats, repeats and order: "{1:N0} of {0}, {0}" gives
    /// "0,1".
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{(\d+)[^}]*\}").Select(match => match.Groups[1].Value).Distinct().Order());

    private static Dictionary<string, string> LoadStrings(string language)
    {
        XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        // Keys come from the x:Key attribute of the root's direct children and texts from their
        // content; a duplicate key makes ToDictionary throw.
        return XDocument.Load(Path.Combine(SourceRoot, "Localization", $"Strings.{language}.xaml"))
            .Root!.Elements()
            .Where(element => element.Attribute(xaml + "Key") is not null)
            .ToDictionary(element => element.Attribute(xaml + "Key")!.Value, element => element.Value);
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Throws once the walk passes the file-system root without finding MediaBridge.sln.
        while (!File.Exists(Path.Combine(directory.FullName, "MediaBridge.sln")))
            directory = directory.Parent ?? throw new DirectoryNotFoundException("MediaBridge.sln");
        return directory.FullName;
    }
}
