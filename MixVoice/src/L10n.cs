using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MixVoice;

/// <summary>Language preference plus the embedded UI locale bundles.</summary>
static class L10n
{
    internal sealed class Locale
    {
        public string code { get; set; }
        public string nativeName { get; set; }
        public string culture { get; set; }
        public int order { get; set; }
        public Dictionary<string, string> strings { get; set; }
    }

    /// <summary>
    /// Field initializers run before the static constructor body, so the bundles exist before
    /// Languages and Lang read them.
    /// </summary>
    private static readonly Dictionary<string, Locale> locales = Load();
    /// <summary>Russian first, then the bundles in their declared order.</summary>
    public static readonly string[] Languages;
    /// <summary>auto selects from Windows at runtime; explicit preferences are the lowercase locale code.</summary>
    public static string Lang;

    /// <summary>
    /// Requires an "en" bundle; without one every English fallback throws.
    /// </summary>
    internal static Dictionary<string, string> En { get { return locales["en"].strings; } }
    private static Dictionary<string, Locale> Load()
    {
        var asm = typeof(L10n).Assembly;
        var parsed = new Dictionary<string, Locale>(StringComparer.Ordinal);
        foreach (var resource in System.Linq.Enumerable.Where(asm.GetManifestResourceNames(), x => x.StartsWith("MixVoice.Locales.", StringComparison.Ordinal)))
        {
            using (var stream = new System.IO.StreamReader(asm.GetManifestResourceStream(resource)))
            {
                var locale = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Locale>(stream.ReadToEnd());
                // An invalid culture name throws here, which fails the whole type initializer.
                CultureInfo.GetCultureInfo(locale.culture); // Validate the locale's own culture name.
                // A duplicate locale code throws on Add.
                parsed.Add(locale.code, locale);
            }
        }
        return parsed;
    }

    /// <summary>The first language segment selects a supported bundle; unavailable UI languages use English.</summary>
    public static string Resolve(string code)
    {
        if (string.IsNullOrEmpty(code)) return "en";
        // Only the first segment counts. Example: "en-US" and "pt_BR" give "en" and "pt".
        code = code.Split('-', '_')[0].ToLowerInvariant();
        // Russian has no bundle but is always accepted.
        return code == "ru" || locales.ContainsKey(code) ? code : "en";
    }

    /// <summary>Known codes are kept; anything else becomes the automatic mode.</summary>
    internal static string Preference(string value) { return Array.IndexOf(Languages, value) < 0 ? "auto" : value; }
    /// <summary>
    /// Codes other than "ru" must be loaded bundle codes, or the lookup throws.
    /// </summary>
    internal static string NativeName(string code) { return code == "ru" ? "Русский" : locales[code].nativeName; }
    internal static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(Lang == "ru" ? "ru-RU" : locales[Resolve(Lang)].culture); } }
    internal static Dictionary<string, string> Translations(string code) { return locales[code].strings; }

    public static string T(string key) { return T(Lang, key); }
    public static string T(string lang, string key)
    {
        // Keys are the Russian texts themselves.
        if (lang == "ru") return key;                       // Built-in Russian host interface.
        string text;
        // Blank translations count as missing.
        if (locales.TryGetValue(Resolve(lang), out Locale locale) && locale.strings.TryGetValue(key, out text) && !string.IsNullOrWhiteSpace(text)) return text;
        return En.TryGetValue(key, out text) ? text : key;    // Falls back to English, then to the key itself.
    }

    static L10n()
    {
        // "ru" is always first, followed by the bundles sorted by order.
        Languages = new[] { "ru" }.Concat(System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy(locales.Values, x => x.order), x => x.code)).ToArray();
        Lang = Resolve(CultureInfo.CurrentUICulture.Name);
    }
}
