/*
 * Computes HMAC-SHA256 codes as lowercase hex, keyed with the UTF-8 bytes of a private key that is
 * fixed at construction.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace Valnovo.ESales.Connector {
    /// <summary>
    ///     Class for generating authentication codes
    ///     for messages sent to and from other
    ///     Valnovo modules.
    /// </summary> 
    public class MessageAuthentication
    {
        /// <summary>
        /// Checked to be non-empty in the constructor and converted to bytes again on each Sign.
        /// </summary>
        private readonly string _privateKey; 

        /// <param name="privateKey">The private key to use for authentication codes.</param>
        /// <exception cref="ArgumentException">if the private key is empty or null.</exception>
        public MessageAuthentication(string privateKey)
        {
            if (string.IsNullOrEmpty(privateKey))
            {
                throw new ArgumentException("Argument privateKey must not be null or empty.", "privateKey");
            }

            _privateKey = privateKey;
        }

        /// <summary>
        /// Generates authentication code for the given message.
        /// </summary>
        /// <param name="message">the message</param>
        /// <returns>a authentication code</returns>
        public string Sign(string message)
        {
 	        return HmacSha256(message);
        }        

        private string HmacSha256(string message)
        {
            // A null or empty message is rejected before any hashing.
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentException("Argument message must not be null or empty.", "message");
            }

	        // Each call creates its own HMAC instance and disposes it afterwards; the key string
	        // is the only state shared between calls.
	        using(var hmacsha256 = new HMACSHA256(Encoding.UTF8.GetBytes(_privateKey)))
	        {
		        var hash = hmacsha256.ComputeHash(Encoding.UTF8.GetBytes(message));                
                // The 32 hash bytes become 64 characters, two hex digits each, because x2 keeps
                // leading zeros.
                return hash.Aggregate(new StringBuilder(), (sb, b) => sb.AppendFormat("{0:x2}", b)).ToString();
	        }
        }
    }
}
