/*
 * Encrypts and decrypts configuration values for the current user. On Windows each call goes
 * straight to DPAPI, with the UTF-8 purpose as extra entropy. Elsewhere, a key from the macOS
 * Keychain or the Linux Secret Service becomes a cached AesGcmProtector that receives the purpose
 * itself. Protecting may create that key, while unprotecting requires it to exist already. The
 * asynchronous methods take an asynchronous key path only on Linux and otherwise reuse the
 * synchronous code.
 */
using System.Security.Cryptography;
using System.Text;

namespace Confio.Protection;

/// <summary>Protects values for the current user without an application key.</summary>
/// <remarks>Use Windows DPAPI on Windows, Keychain on macOS and Secret Service on Linux; otherwise use an explicit key or provider.</remarks>
internal sealed class UserDataProtector(string applicationId) : IConfigurationProtector, IDisposable
{
    private readonly string _applicationId = applicationId;
    /// <summary>
    /// Built from the platform key on first use and reused afterwards, so the key store is
    /// consulted until a key is obtained; it is never set on Windows.
    /// </summary>
    private AesGcmProtector? _aes;

    /// <summary>
    /// Passing create as true means the first Protect on a machine with no stored key generates and
    /// stores one.
    /// </summary>
    public byte[] Protect(byte[] plaintext, string purpose) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(plaintext, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser)
        : GetAes(true).Protect(plaintext, purpose);

    /// <summary>
    /// With create false, a missing key throws instead of producing a new key that could not
    /// decrypt existing data.
    /// </summary>
    public byte[] Unprotect(byte[] ciphertext, string purpose) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(ciphertext, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser)
        : GetAes(false).Unprotect(ciphertext, purpose);

    public Task<byte[]> ProtectAsync(byte[] plaintext, string purpose, CancellationToken cancellationToken = default)
    {
        // On Windows the work runs synchronously, so a DPAPI failure is thrown from this call
        // rather than through the returned task.
        cancellationToken.ThrowIfCancellationRequested();
        return OperatingSystem.IsWindows()
            ? Task.FromResult(Protect(plaintext, purpose))
            : ProtectAwaitedAsync(plaintext, purpose, cancellationToken);
    }

    public Task<byte[]> UnprotectAsync(byte[] ciphertext, string purpose, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return OperatingSystem.IsWindows()
            ? Task.FromResult(Unprotect(ciphertext, purpose))
            : UnprotectAwaitedAsync(ciphertext, purpose, cancellationToken);
    }

    private async Task<byte[]> ProtectAwaitedAsync(byte[] plaintext, string purpose, CancellationToken cancellationToken)
    {
        var aes = await GetAesAsync(true, cancellationToken).ConfigureAwait(false);
        return await aes.ProtectAsync(plaintext, purpose, cancellationToken).ConfigureAwait(false);
    }

    private async Task<byte[]> UnprotectAwaitedAsync(byte[] ciphertext, string purpose, CancellationToken cancellationToken)
    {
        var aes = await GetAesAsync(false, cancellationToken).ConfigureAwait(false);
        return await aes.UnprotectAsync(ciphertext, purpose, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The conditional ends in a throw, so on platforms other than macOS and Linux no key is
    /// fetched and PlatformNotSupportedException results.
    /// </summary>
    private AesGcmProtector GetAes(bool create)
    {
        if (_aes is not null) return _aes;
        var key = OperatingSystem.IsMacOS() ? KeychainKey.Get(_applicationId, create)
            : OperatingSystem.IsLinux() ? SecretServiceKey.Get(_applicationId, create)
            : throw new PlatformNotSupportedException("Default user protection is unavailable. Supply an encryptionKey or an IConfigurationProtector.");
        return Remember(key);
    }

    private async Task<AesGcmProtector> GetAesAsync(bool create, CancellationToken cancellationToken)
    {
        if (_aes is not null) return _aes;
        // Only Linux has an asynchronous key path; macOS falls back to the blocking GetAes, which
        // also raises the unsupported-platform error on other systems.
        if (!OperatingSystem.IsLinux()) return GetAes(create);
        var key = await SecretServiceKey.GetAsync(_applicationId, create, cancellationToken).ConfigureAwait(false);
        return Remember(key);
    }

    /// <summary>
    /// The key array is wiped as soon as the protector is constructed, and also when construction
    /// throws.
    /// </summary>
    private AesGcmProtector Remember(byte[] key)
    {
        try { return _aes = new AesGcmProtector(key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Disposes the cached protector if one was built; on Windows none exists.
    /// </summary>
    public void Dispose() => _aes?.Dispose();
}
