using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace MediaBridge.Tests;

public class LocalizationKeysTests
{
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
        var missing = Directory.EnumerateFiles(SourceRoot, "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".cs") || path.EndsWith(".xaml"))
            .SelectMany(path => KeyPatterns.SelectMany(pattern => pattern.Matches(File.ReadAllText(path))))
            .Select(match => match.Groups[1].Value)
            .Where(key => !key.EndsWith("Brush") && !strings.ContainsKey(key))
            .Distinct()
            .ToArray();

        Assert.Empty(missing);
    }

    [Fact]
    public void EnglishAndRussianHoldTheSameKeysAndPlaceholders()
    {
        var english = LoadStrings("en");
        var russian = LoadStrings("ru");

        Assert.Equal(english.Keys.Order(), russian.Keys.Order());
        var mismatched = english.Keys
            .Where(key => Placeholders(english[key]) != Placeholders(russian[key]))
            .ToArray();
        Assert.Empty(mismatched);
    }

    private static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{(\d+)[^}]*\}").Select(match => match.Groups[1].Value).Distinct().Order());

    private static Dictionary<string, string> LoadStrings(string language)
    {
        XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        return XDocument.Load(Path.Combine(SourceRoot, "Localization", $"Strings.{language}.xaml"))
            .Root!.Elements()
            .Where(element => element.Attribute(xaml + "Key") is not null)
            .ToDictionary(element => element.Attribute(xaml + "Key")!.Value, element => element.Value);
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "MediaBridge.sln")))
            directory = directory.Parent ?? throw new DirectoryNotFoundException("MediaBridge.sln");
        return directory.FullName;
    }
}
