/*
 * Rejects product and variant keys containing a comma, space, carriage return or line feed by
 * throwing IllegalArgumentException that names the offending character.
 */
using System.Linq;

namespace Valnovo.ESales.Connector
{
    internal static class KeyValidation
    {
        private static readonly char[] IllegalProductKeyTokens = {',', ' ', '\r', '\n'};

        internal static void ValidateProduct(string productKey)
        {
            // The first match in table order throws, so at most one character is reported; a null
            // key throws NullReferenceException from IndexOf instead.
            foreach (var token in IllegalProductKeyTokens.Where(token => productKey.IndexOf(token) != -1))
            {
                throw new IllegalArgumentException("Illegal character in product key: " + token);
            }
        }

        internal static void ValidateVariant(string variantKey)
        {
            foreach (var token in IllegalProductKeyTokens.Where(token => variantKey.IndexOf(token) != -1))
            {
                throw new IllegalArgumentException("Illegal character in variant key: " + token);
            }
        }
    }
}
