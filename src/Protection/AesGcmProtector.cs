/*
 * Encrypts and decrypts protected sections with one AES-GCM instance built from a caller's 32-byte
 * key. Protect draws a random nonce and writes nonce, tag and ciphertext into a single buffer.
 * Unprotect splits that buffer at the same offsets, and the purpose's UTF-8 bytes must match for
 * the tag to verify. The async members run the same synchronous code.
 */
using System.Security.Cryptography;
using System.Text;

namespace Confio.Protection;

/// <summary>
/// AES-256-GCM with the purpose as associated data, so a value moved to another section fails to
/// decrypt. The output is the 12-byte nonce, the 16-byte tag, then the ciphertext.
/// </summary>
internal sealed class AesGcmProtector : IConfigurationProtector, IDisposable
{
    private const int KeyLength = 32;
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private readonly AesGcm _aes;

    public AesGcmProtector(byte[] key)
    {
        if (key is null) throw new ArgumentNullException(nameof(key));
        if (key.Length != KeyLength) throw new ArgumentException("The encryption key must be 32 bytes.", nameof(key));
        _aes = new AesGcm(key, TagLength);
    }

    public byte[] Protect(byte[] plaintext, string purpose)
    {
        // The output is 28 bytes plus the plaintext length, so a 10-byte plaintext gives 38 bytes.
        var output = new byte[NonceLength + TagLength + plaintext.Length];
        var nonce = output.AsSpan(0, NonceLength);
        // A fresh random nonce on every call means saving the same section twice gives different
        // output.
        RandomNumberGenerator.Fill(nonce);
        _aes.Encrypt(nonce, plaintext, output.AsSpan(NonceLength + TagLength), output.AsSpan(NonceLength, TagLength), Encoding.UTF8.GetBytes(purpose));
        return output;
    }

    public byte[] Unprotect(byte[] ciphertext, string purpose)
    {
        // Fewer than 28 bytes cannot hold the nonce and the tag.
        if (ciphertext.Length < NonceLength + TagLength) throw new CryptographicException("The protected value is too short.");
        var output = new byte[ciphertext.Length - NonceLength - TagLength];
        // A wrong key, altered bytes or a different purpose fails the tag check and throws a
        // CryptographicException.
        _aes.Decrypt(ciphertext.AsSpan(0, NonceLength), ciphertext.AsSpan(NonceLength + TagLength), ciphertext.AsSpan(NonceLength, TagLength), output,
            Encoding.UTF8.GetBytes(purpose));
        return output;
    }

    public Task<byte[]> ProtectAsync(byte[] plaintext, string purpose, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only once, before the synchronous work starts.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Protect(plaintext, purpose));
    }

    public Task<byte[]> UnprotectAsync(byte[] ciphertext, string purpose, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Unprotect(ciphertext, purpose));
    }

    public void Dispose() => _aes.Dispose();
}
