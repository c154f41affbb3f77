/*
 * Holds the current language and a key-to-text dictionary loaded from a JSON resource embedded in
 * the assembly, and rewrites WPF element text through it. Initialize sets the language, culture
 * and dictionary, and should run before anything is translated. The bundle is loaded only when the
 * language is the one IsDefaultLanguage tests for; otherwise the dictionary stays empty and every
 * lookup returns its key unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Localization;

namespace App.Security;

public static class Localizer
{
    private static Dictionary<string, string> _translations = new();

    public static string Language { get; private set; } = StringTable.Text283();

    public static bool IsDefaultLanguage => Language == StringTable.Text115();

    /// <summary>The language picker's tag for Hungarian.</summary>
    public const string Hu = "hu";

    /// <summary>The culture strings are currently being resolved against.</summary>
    public static CultureInfo Culture { get; private set; } = new CultureInfo(StringTable.Text284());

    /// <summary>
    /// Returns the setting unchanged when it is one of the two known values. Anything else falls
    /// back to the system UI language: Text283's value when its two-letter name matches, otherwise
    /// Text115's.
    /// </summary>
    public static string NormalizeLanguage(string setting)
    {
        if (setting == StringTable.Text283() || setting == StringTable.Text115())
            return setting;

        if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == StringTable.Text283())
            return StringTable.Text283();
        return StringTable.Text115();
    }

    public static void Initialize(string setting)
    {
        Language = NormalizeLanguage(setting);
        Culture = new CultureInfo(IsDefaultLanguage ? StringTable.Text285() : StringTable.Text284());
        _translations = IsDefaultLanguage ? LoadBundle(StringTable.Text115()) : new Dictionary<string, string>();

        if (IsDefaultLanguage)
        {
            // Sets both the default for threads created later and the current thread's culture, so
            // number and date formatting follow the chosen culture.
            CultureInfo.DefaultThreadCurrentCulture = Culture;
            CultureInfo.CurrentCulture = Culture;
        }
    }

    private static Dictionary<string, string> LoadBundle(string culture)
    {
        // A missing resource, unreadable JSON or a JSON null each yield an empty dictionary, so
        // lookups degrade to returning their keys.
        try
        {
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.Text286() + culture + StringTable.Text287());
            if (stream is null)
                return new Dictionary<string, string>();

            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Unknown keys come back as-is, so untranslated text still displays its key.
    /// </summary>
    public static string Translate(string key)
    {
        if (_translations.TryGetValue(key, out var val))
            return val;

        return key;
    }

    public static string TranslateFormat(string key, params object[] args) =>
        string.Format(Translate(key), args);

    /// <summary>
    /// With no arguments the key skips string.Format, so braces in the translated text need no
    /// escaping.
    /// </summary>
    public static string L(string key, params object[] args) => args.Length == 0 ? Translate(key) : TranslateFormat(key, args);

    public static void Localize(DependencyObject element)
    {
        if (!IsDefaultLanguage) return;
        ApplyToElement(element);
    }

    private static void ApplyToElement(DependencyObject element)
    {
        if (element is Window wnd)
        {
            wnd.Title = Translate(wnd.Title);
        }
        else if (element is TextBlock tb)
        {
            // ReadLocalValue yields a string only for a locally set Text, not a binding, so bound
            // text is left alone. The early return skips this TextBlock's tooltip and children.
            if (tb.ReadLocalValue(TextBlock.TextProperty) is string text)
            {
                tb.Text = Translate(text);
                return;
            }
        }
        else if (element is Run run)
        {
            run.Text = Translate(run.Text);
        }
        else if (element is ContentControl cc)
        {
            if (cc.Content is string s)
            {
                cc.Content = Translate(s);
            }
        }

        if (element is FrameworkElement elNode)
        {
            if (elNode.ToolTip is string tm)
            {
                elNode.ToolTip = Translate(tm);
            }
        }

        // Recurses only through logical children, so parts that exist only in the visual tree,
        // such as template contents, are not translated.
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().ToList())
            ApplyToElement(child);
    }

    /// <summary>
    /// Yields the keys that have no entry in the loaded dictionary; when no bundle is loaded, every
    /// key is yielded.
    /// </summary>
    public static IEnumerable<string> FilterUntranslated(IEnumerable<string> allKeys) =>
        allKeys.Where(k => !_translations.ContainsKey(k));

    public static string ToUpperCulture(string text)
    {
        return text.ToUpper(Culture);
    }
}
