/*
 * Appends a colon to a label, with a space before it when the current culture's language is
 * French, so "Nom" becomes "Nom :".
 */
namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    public class TextUtils
    {
        public static string AddColon(string sourceText)
        {
            if (System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName.Equals("fr", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return sourceText + " :";
            }

            return sourceText + ":";
        }
    }
}
