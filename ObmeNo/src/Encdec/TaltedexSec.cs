using System;
using System.Security.Cryptography;
using System.Text;

namespace ObmeNo.Encdec;

// AES encryption of the remembered password, with a key bound to this machine and user
public static class TaltedexSec
{
    private static byte[] Key(bool hashKey)
    {
        byte[] secret = Encoding.UTF8.GetBytes(Environment.MachineName + Environment.UserName + "ObmeNo360Guard");
        if (hashKey)
        {
            return SHA256.HashData(secret);
        }
        byte[] key = new byte[32];
        Array.Copy(secret, key, Math.Min(secret.Length, key.Length));
        return key;
    }

    public static string EncryptA(string plainText, bool hashKey)
    {
        using Aes aes = Aes.Create();
        aes.Key = Key(hashKey);
        aes.GenerateIV();
        byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText ?? string.Empty), aes.IV);

        byte[] result = new byte[aes.IV.Length + cipher.Length];
        aes.IV.CopyTo(result, 0);
        cipher.CopyTo(result, aes.IV.Length);
        return Convert.ToBase64String(result);
    }

    public static string DecryptA(string cipherText, bool hashKey)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return string.Empty;
        }
        byte[] data = Convert.FromBase64String(cipherText);
        using Aes aes = Aes.Create();
        aes.Key = Key(hashKey);
        byte[] iv = data[..16];
        return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], iv));
    }
}
