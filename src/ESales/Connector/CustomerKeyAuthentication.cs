/*
 * Derives a customer key and its token from a user name. The key is the SHA-256 of the UTF-8 user
 * name, written as 64 lowercase hex characters. The token is that key signed with the private key
 * by MessageAuthentication, also as hex, so an empty private key fails there.
 */
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Valnovo.ESales.Connector
{
    public class CustomerKeyAuthentication {

        public CustomerKeyAuthentication(string privateKey, string user)
        {
            CustomerKey = Hash(user);
            var messageAuthentication = new MessageAuthentication(privateKey);
            Token = messageAuthentication.Sign(CustomerKey);
        }

        public string CustomerKey { get; private set; }

        public string Token { get; private set; }

        private static string Hash(string input)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            var sha256 = new SHA256Managed();
            var outputBytes = sha256.ComputeHash(inputBytes);
            return outputBytes.Aggregate(new StringBuilder(), (sb, b) => sb.AppendFormat("{0:x2}", b)).ToString();
        } 
    }
}
