using System;
using System.Text;

namespace Common
{
    public static class Http
    {
        private const string _Scheme = "Basic";

        /// <summary>
        /// Extracts username and password from HttpHeader
        /// E.g. user:password
        /// </summary>
        /// <param name="authHeader"></param>
        /// <param name="authEncoding"></param>
        /// <returns>Tuple of User and Password</returns>
        public static (string User, string Password) ExtractUserNameAndPassword(string authHeader, string authEncoding = "iso-8859-1")
        {
            // The scheme match ignores case, so "basic dXNlcjpwdw==" is accepted. Null, empty or
            // other schemes give an empty pair, never an exception.
            if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return (string.Empty, string.Empty);
            }
            // Cutting off the scheme name and then trimming also drops the space and any extra
            // whitespace before the encoded value.
            var authEncodedValue = authHeader.Substring(_Scheme.Length).Trim();
            if (string.IsNullOrEmpty(authEncodedValue))
            {
                return (string.Empty, string.Empty);
            }
            try
            {
                // Invalid base64 or an unknown encoding name throws here, and the catch below
                // turns that into an empty pair.
                var authHeaderValue = Encoding.GetEncoding(authEncoding).GetString(Convert.FromBase64String(authEncodedValue));

                // If someone calls this method with wrong string, we return empty strings and authorization will not be successful.
                var separatorIndex = authHeaderValue.IndexOf(':');
                if (separatorIndex == -1)
                    return (string.Empty, string.Empty);

                // The split is at the first colon only, so "user:pa:ss" gives ("user", "pa:ss"),
                // and ":x" gives an empty user.
                var userName = authHeaderValue.Substring(0, separatorIndex);
                var password = authHeaderValue.Substring(separatorIndex + 1);

                return (userName, password);
            }
            catch (Exception)
            {
                return (string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Get authentication header
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="authEncoding"></param>
        /// <returns></returns>
        public static string GetAuthorizationHeader(string username, string password, string authEncoding = "iso-8859-1")
        {
            // A username that contains a colon does not round-trip: ("a:b", "c") reads back as
            // ("a", "b:c").
            string result = Convert.ToBase64String(Encoding.GetEncoding(authEncoding).GetBytes(username + ":" + password));
            return "Basic " + result;
        }

        /// <summary>
        /// To convert the value to a hex string
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>The string that contains hex version of the value</returns>
        public static string ToHex(string value)
        {
            // Uppercase hex of the UTF-8 bytes with no separators, e.g. "AB" gives "4142".
            return BitConverter.ToString(Encoding.UTF8.GetBytes(value)).Replace("-", "");
        }
    }
}
