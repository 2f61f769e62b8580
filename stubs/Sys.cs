// Stand-in for the maker's ALBELOR.Sys library (not served by any registry): languages, translated texts and process tools.
namespace ALBELOR.Sys;

public enum Languages
{
    Undefined,
    English,
    German
}

/// <summary> ISO code of a language. </summary>
public class LanguageInfo
{
    private LanguageInfo(string code) => Code = code;

    public string Code { get; }

    public static explicit operator LanguageInfo?(Languages language) => language switch
    {
        Languages.English => new("en"),
        Languages.German => new("de"),
        _ => null
    };
}

/// <summary> The languages in use. </summary>
public static class Local
{
    public static Languages CurrentLanguage { get; set; }

    public static Languages DefaultLanguage { get; set; }
}

/// <summary> An English and German text; each change returns a new string. </summary>
public class InternationalString
{
    private readonly string English;
    private readonly string German;

    private InternationalString(string english, string german)
    {
        English = english;
        German = german;
    }

    public static InternationalString T(string english, string german) => new(english, german);

    public InternationalString AppendText(InternationalString text) => new(English + text.English, German + text.German);

    public InternationalString AppendText(string text) => new(English + text, German + text);

    public InternationalString PrependText(string text) => new(text + English, text + German);

    public override string ToString() => Text(Local.CurrentLanguage) ?? Text(Local.DefaultLanguage) ?? English;

    private string? Text(Languages language) => language switch
    {
        Languages.English => English,
        Languages.German => German,
        _ => null
    };
}

/// <summary> A text with one value per language. </summary>
public class LocalizableString : IEnumerable<LocalizableString.LocalizedString>
{
    internal readonly List<LocalizedString> Values = [];

    public record LocalizedString(Languages Language, string Value);

    public IEnumerator<LocalizedString> GetEnumerator() => Values.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public static explicit operator string?(LocalizableString? text) => text is null ? null
        : text.Find(Local.CurrentLanguage) ?? text.Find(Local.DefaultLanguage) ?? text.Values.FirstOrDefault()?.Value ?? string.Empty;

    private string? Find(Languages language) => Values.FirstOrDefault(v => v.Language == language)?.Value;
}

public static class LocalizableStringExtension
{
    /// <summary> Sets or replaces the value of a language, creating the text when it is null. </summary>
    public static LocalizableString SetValue(this LocalizableString? text, Languages language, string value)
    {
        text ??= new LocalizableString();
        var index = text.Values.FindIndex(v => v.Language == language);
        if (index < 0)
        {
            text.Values.Add(new(language, value));
        }
        else
        {
            text.Values[index] = new(language, value);
        }
        return text;
    }
}

public static class Tools
{
    public static string AppDirectory => AppContext.BaseDirectory;

    public static void StartBackgroundThread(string name, Action action) => new Thread(() => action()) { Name = name, IsBackground = true }.Start();
}
