/*
 * Converts between standard base64 and the URL-safe alphabet without padding, in both directions.
 */
using System;

namespace Firebase.Cloud.Messaging.Utils
{
    public static class UrlSafeBase64Convertor
    {
        public static string ToBase64Url(byte[] bytes)
        {
            return ToBase64Url(Convert.ToBase64String(bytes));
        }

        public static string ToBase64Url(string base64String)
        {
            // Example: a+b/c= becomes a-b_c.
            return base64String.Replace("=", String.Empty).Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromBase64(string base64String)
        {
            string incoming = base64String.Replace('_', '/').Replace('-', '+');
            // Restores padding from the length mod 4: a remainder of 2 needs two signs, 3 needs
            // one and 0 needs none. A remainder of 1 is left as is, and Convert.FromBase64String
            // then throws FormatException.
            switch (base64String.Length % 4)
            {
                case 2:
                    incoming += "==";
                    break;
                case 3:
                    incoming += "=";
                    break;
            }

            return Convert.FromBase64String(incoming);
        }
    }
}
