using System.Security.Cryptography;
using System.Text;

namespace TalroZa.SellOut
{
    /// <summary>
    /// Request signature that the device registry server checks.
    /// </summary>
    public static class SellOutSecuUtil
    {
        /// <summary>
        /// HMAC-SHA256, keyed with serverSecret, over serverId, consumerId, requestUrl, requestBody
        /// and accessToken ("" when null) joined by "\n", as lower-case hex.
        /// </summary>
        public static string GetSignature(string serverId, string serverSecret, string consumerId, string requestUrl, string requestBody, string accessToken)
        {
            string message = string.Join("\n", serverId, consumerId, requestUrl, requestBody, accessToken ?? "");
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(serverSecret)))
            {
                StringBuilder signature = new StringBuilder();
                foreach (byte b in hmac.ComputeHash(Encoding.UTF8.GetBytes(message)))
                {
                    signature.Append(b.ToString("x2"));
                }
                return signature.ToString();
            }
        }
    }
}
