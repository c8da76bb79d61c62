/*
 * Builds HMAC-SHA512 request-signing headers. The constructor fixes the request's path and query
 * and the current UTC time in whole seconds. GetAuthentificationHeader joins these with the UID,
 * signs the result with a key decoded from hex, and returns the timestamp, UID and Authorization
 * headers. A static helper builds a Basic authorization line, and HexUtils converts between hex
 * and bytes.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace IxroVex.Utils
{
    public class TormeraViewsSignature
    {
        const string AAI = "YOUR_APP_ID";
        const string AID_UID = "00000000-0000-0000-0000-000000000000";
        const string ASK = "00000000000000000000000000000000";

        readonly string URI_to_sign;
        readonly string UnixTimestamp;

        public TormeraViewsSignature(string urlRequest)
        {
            URI_to_sign = new System.Uri(urlRequest).PathAndQuery;
            TimeSpan t = DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Set once per instance, so the timestamp header and the signed string always carry
            // the same value.
            UnixTimestamp = ((int)t.TotalSeconds).ToString();
        }

        string GetStringToSign()
        {
            // Parts are joined with no separators in the order path, timestamp, UID.
            return URI_to_sign + UnixTimestamp + AID_UID;
        }

        string GetSignature()
        {
            var encoding = new UTF8Encoding();
            byte[] key = HexUtils.unhexlify(ASK);

            byte[] messageBytes = encoding.GetBytes(GetStringToSign());
            using (HMACSHA512 hmacsha512 = new HMACSHA512(key))
            {
                byte[] hashmessage = hmacsha512.ComputeHash(messageBytes);

                return Convert.ToBase64String(hashmessage);
            }
        }

        private string GetAuthorizationString()
        {
            return "AAI512 " + AAI + ":" + GetSignature();
        }

        public WebHeaderCollection GetAuthentificationHeader()
        {
            return new WebHeaderCollection { { "X-AID-Timestamp", UnixTimestamp }, { "X-AID-UID", AID_UID },
                        { "Authorization", GetAuthorizationString() } };
        }

        //Authorization: Basic
        public static string createAuthHeader(string username, string password)
        {
            var encoding16 = new UnicodeEncoding();

            byte[] array = encoding16.GetBytes(username + ":" + password);

            byte[] arrayout = Encoding.Convert(encoding16, new UTF8Encoding(), array);

            // Returns the whole header line including its name, not just the value.
            return "Authorization: Basic " + Convert.ToBase64String(arrayout);
        }
    }

    class HexUtils
    {
        public static byte[] unhexlify(String hexString)
        {
            // An odd-length string leaves its last character unread.
            int size = hexString.Length / 2;

            byte[] bytes = new byte[size];

            for (int i = 0; i < size; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(2 * i, 2), 16);
            }
            return bytes;
        }

        public static string hexlify(byte[] byteArray)
        {
            StringBuilder hex = new StringBuilder(2 * byteArray.Length);
            foreach (byte b in byteArray)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
    }
}
