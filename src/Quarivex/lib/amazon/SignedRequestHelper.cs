/*
 * Builds signed GET URLs for the product search endpoint. The constructor keeps the key id, the
 * lower-cased host and an HMAC-SHA256 keyed with the secret. Sign copies the parameters into a map
 * sorted by ParamComparer, adds the key id and a timestamp, builds the canonical query, and signs
 * the method, host, path and query joined by newlines. The Base64 signature is then
 * percent-encoded and appended to that same query, so the signed and sent strings match.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Quarivex.lib.amazon
{
    /// <summary>
    /// Signs product search requests (signature version 2: HMAC-SHA256 over the canonical query).
    /// </summary>
    public class SignedRequestHelper
    {
        private const string REQUEST_URI = "/onca/xml";
        private const string REQUEST_METHOD = "GET";

        private string accessKeyId;
        private string destination;
        private HMAC signer;

        public SignedRequestHelper(string accessKeyId, string secretKey, string destination)
        {
            this.accessKeyId = accessKeyId;
            // Lower-cased because the host is part of the signed text and also goes into the URL.
            this.destination = destination.ToLowerInvariant();
            this.signer = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey));
        }

        /// <summary>
        /// Returns the signed request URL. The caller's dictionary is not changed. AWSAccessKeyId is
        /// always set; Timestamp is set to the current UTC time unless the parameters hold one.
        /// </summary>
        public string Sign(IDictionary<string, string> request)
        {
            // Copying leaves the caller's dictionary unchanged. Keys that ParamComparer treats as
            // equal make this constructor throw.
            SortedDictionary<string, string> sortedMap = new SortedDictionary<string, string>(request, new ParamComparer());
            // Overwrites any AWSAccessKeyId the caller passed.
            sortedMap["AWSAccessKeyId"] = accessKeyId;
            if (!sortedMap.ContainsKey("Timestamp"))
            {
                // UTC in the form yyyy-MM-ddTHH:mm:ssZ; the invariant culture keeps the digits and
                // separators independent of the machine's locale.
                sortedMap["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-dd\\THH:mm:ss\\Z", System.Globalization.CultureInfo.InvariantCulture);
            }

            string canonicalQS = constructCanonicalQueryString(sortedMap);

            StringBuilder builder = new StringBuilder();
            // Four lines joined by "\n" with no trailing newline; any difference from what the
            // server rebuilds makes the signature fail.
            builder.Append(REQUEST_METHOD).Append("\n")
                .Append(destination).Append("\n")
                .Append(REQUEST_URI).Append("\n")
                .Append(canonicalQS);

            byte[] sigBytes = signer.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
            string signature = Convert.ToBase64String(sigBytes);

            // Base64 may contain '+', '/' and '=', which the encoder turns into %2B, %2F and %3D.
            return "http://" + destination + REQUEST_URI + "?" + canonicalQS
                + "&Signature=" + percentEncodeRfc3986(signature);
        }

        private string constructCanonicalQueryString(SortedDictionary<string, string> sortedParamMap)
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in sortedParamMap)
            {
                if (builder.Length > 0)
                {
                    builder.Append("&");
                }
                // Pairs are joined by '&' in the map's order; a null value is encoded as an empty
                // string.
                builder.Append(percentEncodeRfc3986(kvp.Key)).Append("=")
                    .Append(percentEncodeRfc3986(kvp.Value == null ? "" : kvp.Value));
            }
            return builder.ToString();
        }

        /// <summary>
        /// RFC 3986: only A-Z a-z 0-9 - _ . ~ stay; every other UTF-8 byte becomes %XX (upper case).
        /// </summary>
        private static string percentEncodeRfc3986(string str)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(str))
            {
                // Each UTF-8 byte is cast on its own, and bytes of 0x80 or more fall outside the
                // kept ranges. Example: "é" becomes %C3%A9, and a space becomes %20.
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '_' || c == '.' || c == '~')
                {
                    builder.Append(c);
                }
                else
                {
                    builder.Append('%').Append(((int)b).ToString("X2"));
                }
            }
            return builder.ToString();
        }
    }
}
