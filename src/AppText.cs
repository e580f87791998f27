/*
 * Looks up UI text by key in the embedded AppText resources for the current UI culture, and fills
 * format placeholders using current-culture rules.
 */
using System.Globalization;
using System.Resources;

namespace C2paHistory.Core;

public static class AppText
{
    private static readonly ResourceManager Resources = new("C2paHistory.Core.AppText", typeof(AppText).Assembly);

    /// <summary>
    /// A key with no resource returns the key itself, so the caller never gets null.
    /// </summary>
    public static string Get(string key)
        => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public static string Format(string key, params object?[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
