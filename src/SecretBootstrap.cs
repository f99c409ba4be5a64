/// <summary>
/// Loads key and IV material from string resources into both cipher helpers; each triple-DES
/// character is narrowed to one byte, and the other helper's values are Base64-decoded.
/// </summary>
internal static class SecretBootstrap
{
    internal static void InitializeKey()
    {
        string key = StringResources.GetString(22113);

        TripleDesCipher.SetKey(key.Select(c => (byte)c).ToArray());
        ElementCrypto.SetKey(Convert.FromBase64String(StringResources.GetString(22024)));
    }

    internal static void InitializeIv()
    {
        string iv = StringResources.GetString(22235);

        TripleDesCipher.SetIv(iv.Select(c => (byte)c).ToArray());
        ElementCrypto.SetIv(Convert.FromBase64String(StringResources.GetString(22210)));
    }
}
