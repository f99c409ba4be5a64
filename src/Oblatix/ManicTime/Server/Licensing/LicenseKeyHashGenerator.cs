/*
 * Hashes a license key as the Base64 text of the MD5 of its UTF-8 bytes, which is always 24
 * characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    public static string GenerateHash(string licenseKey)
    {
        return Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
    }

    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();
}
