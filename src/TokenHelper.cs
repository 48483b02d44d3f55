/*
 * Builds and reads encrypted tokens that carry a user id, an expiry and an optional random part.
 * Encode joins the fields with "|" and encrypts them with CryptoHelper. Decode decrypts with the
 * same secret, splits on "|" and rebuilds the fields. If no secret is passed, both read the
 * "token:secret" setting.
 */
using System;

namespace TALVARIO.Util
{
    public static class TokenHelper
    {
        /// <summary>
        /// The secret used when none is passed comes from the "token:secret" setting, not from source.
        /// </summary>
        private static string DefaultSecret => AppSettingsConfig.GetConfigValue("token:secret") ?? throw new InvalidOperationException("token:secret is not set");
        private const string Delimiter = "|";

        /// <summary>
        /// Expiry travels as DateTime ticks, so the Kind of the DateTime is not carried in the
        /// token.
        /// </summary>
        public static string Encode(Guid? userGuid, DateTime expire, string random = null, string secret = null)
        {
            secret = secret ?? DefaultSecret;
            var str = string.Join(Delimiter, new object[] { userGuid, expire.Ticks.ToString() });
            if (!string.IsNullOrEmpty(random))
            {
                str = string.Join(Delimiter, new object[] { userGuid, expire.Ticks.ToString(), random });
            }
            var ch = new CryptoHelper(secret);
            var strCh = ch.Encrypt(str);
            return strCh;
        }

        public static Tuple<string, DateTime, string> Decode(string token, string secret = null)
        {
            secret = secret ?? DefaultSecret;
            var ch = new CryptoHelper(secret);
            var strCh = ch.Decrypt(token);
            // A random part that itself holds "|" yields four or more pieces, and then random
            // comes back as "".
            var strArr = strCh.Split(Delimiter.ToCharArray());
            if (strArr.Length >= 2)
            {
                string userId = strArr[0];
                var expire = new DateTime(long.Parse(strArr[1]));
                string random = "";
                if (strArr.Length == 3)
                {
                    random = strArr[2];
                }
                return new Tuple<string, DateTime, string>(userId, expire, random);
            }
            // Fewer than two pieces after decryption gives null instead of a tuple.
            return null;
        }
    }
}
