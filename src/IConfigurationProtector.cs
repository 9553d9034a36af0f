namespace Confio;

/// <summary>Encrypts and decrypts the protected sections of a configuration file.</summary>
/// <remarks>The purpose is the section name; a value protected for one purpose must not unprotect under another.</remarks>
public interface IConfigurationProtector
{
    /// <summary>Encrypts plaintext for the given purpose.</summary>
    byte[] Protect(byte[] plaintext, string purpose);

    /// <summary>Decrypts a value that Protect returned for the same purpose.</summary>
    byte[] Unprotect(byte[] ciphertext, string purpose);

    /// <summary>Encrypts plaintext for the given purpose, for protectors that await a key store.</summary>
    Task<byte[]> ProtectAsync(byte[] plaintext, string purpose, CancellationToken cancellationToken = default);

    /// <summary>Decrypts a value that Protect returned for the same purpose, for protectors that await a key store.</summary>
    Task<byte[]> UnprotectAsync(byte[] ciphertext, string purpose, CancellationToken cancellationToken = default);
}
