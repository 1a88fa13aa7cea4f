/*
 * Derives a pair of credentials with SHA-256. The customer key is the hex hash of the user, and
 * the token is the hash of the private key followed by that customer key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Valnovo.ESales.Connector
{
    [Obsolete]
    public class Authorization
    {
        [Obsolete]
        public Authorization(String privateKey, String user)
        {
            CustomerKey = Hash(user);
            Token = Hash(privateKey, CustomerKey);
        }

        public String CustomerKey { get; private set; }
        public String Token { get; private set; }

        private static String Hash(params String[] inputs)
        {
            var sha256 = new SHA256Managed();
            // Inputs are joined with no separator, so ("ab", "c") and ("a", "bc") give the same
            // hash.
            var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(String.Concat(inputs)));
            // Each byte becomes two lowercase hex digits, so the result is always 64 characters.
            return hash.Aggregate(new StringBuilder(), (sb, b) => sb.AppendFormat("{0:x2}", b)).ToString();
        }
    }
}
