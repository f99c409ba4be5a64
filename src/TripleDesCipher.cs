/*
 * Encrypts and decrypts strings with triple DES, using UTF-8 text and Base64 ciphertext. The key
 * and IV live in static state that SetKey and SetIv must fill before Encrypt or Decrypt is called.
 */
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]> _key = null!;
    private static Func<byte[]> _iv = null!;

    internal static void SetKey(byte[] key)
    {
        _key = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        _iv = () => iv;
    }

    internal static string Encrypt(string data)
    {
        VerifyIsInitialized();

        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform encryptor = tripleDes.CreateEncryptor(_key(), _iv()))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);

            // TransformFinalBlock processes the whole input at once, applying the algorithm's
            // default padding.
            byte[] encrypted = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);

            return Convert.ToBase64String(encrypted);
        }
    }

    internal static string Decrypt(string encryptedDataBase64)
    {
        VerifyIsInitialized();

        using (TripleDES tripleDes = TripleDES.Create())
        using (ICryptoTransform decryptor = tripleDes.CreateDecryptor(_key(), _iv()))
        {
            // Malformed Base64 throws here, before any decryption.
            byte[] encrypted = Convert.FromBase64String(encryptedDataBase64);

            byte[] decrypted = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);

            return Encoding.UTF8.GetString(decrypted);
        }
    }

    private static void VerifyIsInitialized()
    {
        // Both fields start null, so a call before SetKey and SetIv fails here.
        if (_key == null || _iv == null)
        {
            throw new InvalidOperationException($"Helper has to be initialized first.");
        }
    }
}
