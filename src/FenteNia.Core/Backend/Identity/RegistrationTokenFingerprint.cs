using System.Security.Cryptography;
using System.Text;

namespace FenteNia.Core.Backend.Identity;

/// <summary>
/// Хэш одноразового токена регистрации (SHA-256, hex в нижнем регистре) — единственное,
/// что Core хранит про токен после его обмена с бэком: fingerprint лежит в
/// <c>core_meta</c>-строке файла идентичности.
/// </summary>
internal static class RegistrationTokenFingerprint
{
    public static string Compute(string registrationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(registrationToken);
        // A SHA-256 digest is 32 bytes, giving 64 lowercase hex characters. Hashing UTF-8 bytes
        // makes the same token yield the same fingerprint on every platform.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(registrationToken)));
    }
}
