using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Checks passwords against stored hashes of the form pbkdf2-sha256$iterations$salt$hash
/// (salt and hash in Base64).
/// </summary>
public class PasswordHasher
{
    public bool VerifyPassword(string password, string storedHash)
    {
        string[] parts = storedHash.Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256" || !int.TryParse(parts[1], out int iterations))
        {
            return false;
        }

        byte[] expected = Convert.FromBase64String(parts[3]);
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Convert.FromBase64String(parts[2]), iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}

/// <summary>
/// Sign-in uses no tokens of its own, so this holds nothing yet.
/// </summary>
public class TokenGenerator
{
}

/// <summary>
/// Finds Windows users; sign-in does not use it, so it has no members.
/// </summary>
public interface IWindowsUserFinder
{
}

public class WindowsUserFinder : IWindowsUserFinder
{
}
