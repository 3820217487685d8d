// Stand-in for the maker's localization library, which no package registry serves: it gives the
// text back untranslated, formatted with the arguments when there are any.
using System.Globalization;

namespace NTDLS.Localization;

public static class StaticLocalizer
{
    public static string Localize(string text) => text;

    public static string Localize(string text, object[] args) => string.Format(CultureInfo.CurrentCulture, text, args);
}
