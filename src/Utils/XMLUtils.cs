/*
 * Escapes &, <, >, quote and apostrophe through SecurityElement.Escape, which returns null for
 * null input.
 */
#region includes

using System.Security;

#endregion

namespace GaldaBex.Utils
{
    static class XMLUtils
    {
        public static string Escape(string text)
        {
            return SecurityElement.Escape(text);
        }
    }
}
