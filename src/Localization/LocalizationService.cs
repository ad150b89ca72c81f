/*
 * Loads UI strings for one of twelve languages into the application's merged resources and a
 * lookup table, and switches culture settings to match. Initialize takes a saved code, else the
 * system UI language if supported, else English, and applies it without saving. SetLanguage builds
 * the dictionary, swaps it in, then updates state and may persist the code. Get, Format and
 * FormatBytes read the table from the last applied language.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;

namespace MediaBridge.Localization;

public static class LocalizationService
{
    // These codes are also the XAML dictionary suffixes: `ru`, `en`, `th`, `id`, `de`, `fr`, `es`,
    // `zh`, `ja`, `hy`, `ka`, and `az`.
    public const string RussianLanguageCode = "ru";
    public const string EnglishLanguageCode = "en";
    public const string ThaiLanguageCode = "th";
    public const string IndonesianLanguageCode = "id";
    public const string GermanLanguageCode = "de";
    public const string FrenchLanguageCode = "fr";
    public const string SpanishLanguageCode = "es";
    public const string ChineseLanguageCode = "zh";
    public const string JapaneseLanguageCode = "ja";
    public const string ArmenianLanguageCode = "hy";
    public const string GeorgianLanguageCode = "ka";
    public const string AzerbaijaniLanguageCode = "az";
    /// <summary>
    /// Case-insensitive, so "EN" passes a Contains check; SetLanguage then lowercases the code
    /// before using it as a file suffix.
    /// </summary>
    private static readonly HashSet<string> SupportedLanguageCodes = new(
    [
        RussianLanguageCode,
        EnglishLanguageCode,
        ThaiLanguageCode,
        IndonesianLanguageCode,
        GermanLanguageCode,
        FrenchLanguageCode,
        SpanishLanguageCode,
        ChineseLanguageCode,
        JapaneseLanguageCode,
        ArmenianLanguageCode,
        GeorgianLanguageCode,
        AzerbaijaniLanguageCode
    ],
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only this file is written; the second path below is read only when this one yields no valid
    /// code.
    /// </summary>
    private static readonly string PreferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MediaBridge",
        "language.txt");
    private static readonly string LegacyPreferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IPhoneMediaImporter",
        "language.txt");
    /// <summary>
    /// Lets the first SetLanguage call run even when asked for Russian, which CurrentLanguageCode
    /// already holds before any dictionary is loaded.
    /// </summary>
    private static bool _isInitialized;
    private static IReadOnlyDictionary<string, string> _strings =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public static string CurrentLanguageCode { get; private set; } = RussianLanguageCode;
    public static CultureInfo CurrentCulture { get; private set; } =
        CultureInfo.GetCultureInfo("ru-RU");

    public static void Initialize()
    {
        string? savedLanguage = ReadSavedLanguage();
        // A culture with no supported two-letter name, such as the invariant culture ("iv"), falls
        // through to English here.
        string systemLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        string defaultLanguage = SupportedLanguageCodes.Contains(systemLanguage)
            ? systemLanguage
            : EnglishLanguageCode;
        SetLanguage(savedLanguage ?? defaultLanguage, savePreference: false);
    }

    /// <summary>
    /// Returns true when the language was applied and false when it was already current. Null or
    /// unsupported codes fall back to Russian, not to English as in Initialize; for example "pt"
    /// yields "ru".
    /// </summary>
    public static bool SetLanguage(string languageCode, bool savePreference = true)
    {
        string normalizedLanguage = SupportedLanguageCodes.Contains(languageCode ?? string.Empty)
            ? languageCode!.ToLowerInvariant()
            : RussianLanguageCode;
        if (_isInitialized && CurrentLanguageCode == normalizedLanguage)
            return false;

        // Azerbaijani maps to the Latin-script culture; the default arm is reached only by
        // Russian.
        var culture = CultureInfo.GetCultureInfo(normalizedLanguage switch
        {
            EnglishLanguageCode => "en-US",
            ThaiLanguageCode => "th-TH",
            IndonesianLanguageCode => "id-ID",
            GermanLanguageCode => "de-DE",
            FrenchLanguageCode => "fr-FR",
            SpanishLanguageCode => "es-ES",
            ChineseLanguageCode => "zh-CN",
            JapaneseLanguageCode => "ja-JP",
            ArmenianLanguageCode => "hy-AM",
            GeorgianLanguageCode => "ka-GE",
            AzerbaijaniLanguageCode => "az-Latn-AZ",
            _ => "ru-RU"
        });
        var dictionary = new ResourceDictionary
        {
            Source = new Uri("/MediaBridge;component/Localization/Strings." + normalizedLanguage
                             + ".xaml", UriKind.Relative)
        };
        // Translations may be incomplete. Missing strings inherit a complete UI dictionary:
        // other languages use English first, then Russian. Supplied strings still win.
        Dictionary<string, string> strings = new(StringComparer.Ordinal);
        // Russian is added first so English, then the chosen language, overwrite it key by key;
        // Russian itself gets no base and English gets only Russian.
        if (normalizedLanguage != RussianLanguageCode)
            AddStrings(strings, new ResourceDictionary
            {
                Source = new Uri(
                    "/MediaBridge;component/Localization/Strings." + RussianLanguageCode + ".xaml",
                    UriKind.Relative)
            });
        if (normalizedLanguage != EnglishLanguageCode && normalizedLanguage != RussianLanguageCode)
        {
            var englishDictionary = new ResourceDictionary
            {
                Source = new Uri(
                    "/MediaBridge;component/Localization/Strings." + EnglishLanguageCode + ".xaml",
                    UriKind.Relative)
            };
            AddStrings(strings, englishDictionary);
        }
        AddStrings(strings, dictionary);
        // Copies fallbacks into the resource dictionary too, so XAML resource lookups see the same
        // complete set as Get, without replacing keys the language file defines.
        foreach (var (key, value) in strings)
            if (!dictionary.Contains(key))
                dictionary[key] = value;

        Collection<ResourceDictionary> merged = Application.Current.Resources.MergedDictionaries;
        int existingStringsIndex = -1;
        // The dictionary built above keeps its Source, so the next switch finds and replaces it
        // here.
        for (int i = 0; i < merged.Count; ++i)
        {
            string? source = merged[i].Source?.OriginalString;
            if (source is not null && source.Contains("Localization/Strings.",
                    StringComparison.OrdinalIgnoreCase))
            {
                existingStringsIndex = i;
                break;
            }
        }
        if (existingStringsIndex >= 0)
        {
            // Replacing at the same index keeps its place among the other merged dictionaries,
            // where later entries win lookups.
            merged.RemoveAt(existingStringsIndex);
            merged.Insert(existingStringsIndex, dictionary);
        }
        else
        {
            merged.Add(dictionary);
        }

        CurrentLanguageCode = normalizedLanguage;
        CurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        _strings = strings;
        _isInitialized = true;
        if (savePreference)
            SaveLanguage(normalizedLanguage);
        return true;
    }

    /// <summary>
    /// A missing key returns the key itself, so an absent translation shows as its identifier
    /// instead of throwing.
    /// </summary>
    public static string Get(string key) =>
        _strings.TryGetValue(key, out string? value) ? value : key;

    private static void AddStrings(IDictionary<string, string> destination, ResourceDictionary source)
    {
        foreach (DictionaryEntry entry in source)
            if (entry.Key is string key && entry.Value is string value)
                destination[key] = value;
    }

    public static string Format(string key, params object[] arguments) =>
        string.Format(CurrentCulture, Get(key), arguments);

    /// <summary>
    /// Divides by 1024 until below 1024 or at the fifth unit: 1536 loops once and gives "1.5" with
    /// ByteUnit1 in the culture's decimal separator, 512 prints "512" with ByteUnit0, and sizes of
    /// 1024^5 and up stay in the last unit.
    /// </summary>
    public static string FormatBytes(ulong bytes)
    {
        string[] units =
        [
            Get("ByteUnit0"), Get("ByteUnit1"), Get("ByteUnit2"), Get("ByteUnit3"), Get("ByteUnit4")
        ];
        double value = bytes;
        int unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024.0;
            ++unitIndex;
        }
        return unitIndex == 0
            ? string.Format(CurrentCulture, "{0:0} {1}", value, units[unitIndex])
            : string.Format(CurrentCulture, "{0:0.##} {1}", value, units[unitIndex]);
    }

    /// <summary>
    /// Returns null for a missing file, a read error, or trimmed text that is not a supported code;
    /// a valid code comes back in its stored case.
    /// </summary>
    private static string? ReadLanguagePreference(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            string value = File.ReadAllText(path).Trim();
            return SupportedLanguageCodes.Contains(value) ? value : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static string? ReadSavedLanguage() =>
        ReadLanguagePreference(PreferencePath) ?? ReadLanguagePreference(LegacyPreferencePath);

    /// <summary>
    /// Write failures are swallowed, so a failed save only means the choice is not remembered by
    /// the next Initialize.
    /// </summary>
    private static void SaveLanguage(string languageCode)
    {
        try
        {
            string? directory = Path.GetDirectoryName(PreferencePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(PreferencePath, languageCode);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
