using System.Security.Cryptography;
using System.Text;

namespace lorviNia.Security;

public static class CriptographyHelper
{
    /// <summary>
    /// Decrypts Base64 of a 16-byte IV followed by the AES-256-CBC ciphertext (PKCS#7 padding),
    /// keyed by the SHA-256 of the key's UTF-8 bytes.
    /// </summary>
    public static string Decrypt(string cipherText, string key)
    {
        var data = Convert.FromBase64String(cipherText);
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}
