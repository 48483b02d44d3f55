using System.Security.Cryptography;
using System.Text;

namespace TALVARIO.Util;
/// <summary>
/// AES with a key derived from the secret (SHA-256). The random IV is written before the cipher
/// text, and the whole is Base64 text.
/// </summary>
public class CryptoHelper
{
    private readonly byte[] key;

    public CryptoHelper(string secret)
    {
        key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
    }

    public string Encrypt(string text)
    {
        using Aes aes = Aes.Create();
        aes.Key = key;
        byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public string Decrypt(string text)
    {
        byte[] data = Convert.FromBase64String(text);
        using Aes aes = Aes.Create();
        aes.Key = key;
        byte[] plain = aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
        return Encoding.UTF8.GetString(plain);
    }
}
