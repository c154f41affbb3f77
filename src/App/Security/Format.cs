namespace App.Security;

/// <summary>
/// Short names for the Localizer calls the report uses.
/// </summary>
public static class Format
{
    public static string Resolve(string key) => Localizer.Translate(key);

    public static string C(string key) => Localizer.Translate(key);

    public static string Apply(string key, object[] args) => Localizer.TranslateFormat(key, args);

    public static string Current() => Localizer.Language;
}
