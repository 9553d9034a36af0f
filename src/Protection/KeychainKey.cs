/*
 * Reads, or on first use creates, a 32-byte random key kept as a macOS Keychain generic password
 * under a fixed service name with the application id as account. Security and CoreFoundation are
 * loaded and called through P/Invoke, and Keychain attribute names are read as exported constants
 * from the loaded libraries. Query builds the CoreFoundation dictionary used for both the lookup
 * and the add. Get tries the lookup first, adding a fresh key only when the item is missing and
 * creation is allowed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Confio.Protection;

[SupportedOSPlatform("macos")]
internal static class KeychainKey
{
    private const string Security = "/System/Library/Frameworks/Security.framework/Security";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Keychain status codes returned when no item matches and when an item with the same
    /// attributes already exists.
    /// </summary>
    private const int NotFound = -25300;
    private const int Duplicate = -25299;

    private sealed class Query : IDisposable
    {
        private readonly List<nint> _strings = new();
        /// <summary>
        /// Created with no key or value callbacks, so the dictionary does not retain its entries;
        /// the CFStrings made by AddString are kept in _strings and released on Dispose.
        /// </summary>
        internal nint Handle { get; } = CFDictionaryCreateMutable(0, 0, 0, 0);

        internal Query(string applicationId)
        {
            CFDictionarySetValue(Handle, Constant("kSecClass"), Constant("kSecClassGenericPassword"));
            AddString("kSecAttrService", "Confio.Aes256Gcm.v1");
            AddString("kSecAttrAccount", applicationId);
        }

        internal void AddLabel(string applicationId) => AddString("kSecAttrLabel", "Confio " + applicationId);

        private void AddString(string attribute, string value)
        {
            var text = CFStringCreateWithCString(0, value, 0x08000100);
            _strings.Add(text);
            CFDictionarySetValue(Handle, Constant(attribute), text);
        }

        public void Dispose()
        {
            CFRelease(Handle);
            foreach (var value in _strings) CFRelease(value);
        }
    }

    private static readonly nint SecurityLibrary =
        NativeLibrary.Load(Security);

    private static readonly nint CoreLibrary =
        NativeLibrary.Load(CoreFoundation);

    internal static byte[] Get(string applicationId, bool create)
    {
        using var query = new Query(applicationId);
        // Asks the lookup to return the item's data; the exported symbol holds a pointer, hence
        // the ReadIntPtr, as in Constant.
        CFDictionarySetValue(query.Handle, Constant("kSecReturnData"), Marshal.ReadIntPtr(NativeLibrary.GetExport(CoreLibrary, "kCFBooleanTrue")));
        var status = SecItemCopyMatching(query.Handle, out var result);
        try
        {
            if (status == 0)
            {
                // A stored item that is not exactly 32 bytes is rejected rather than truncated or
                // padded.
                if (CFDataGetLength(result) != 32) throw new CryptographicException("The Keychain entry is not a valid Confio encryption key.");
                var bytes = new byte[32];
                Marshal.Copy(CFDataGetBytePtr(result), bytes, 0, bytes.Length);
                return bytes;
            }
        }
        finally { if (result != 0) CFRelease(result); }
        // Reached on a non-zero status: a missing item with create true falls through to
        // generation, while every other status, or a missing item when create is false, throws
        // with the status code.
        if (status != NotFound || !create) throw new CryptographicException($"The Confio Keychain key could not be read (status {status}).");
        var generated = RandomNumberGenerator.GetBytes(32);
        var data = CFDataCreate(0, generated, generated.Length);
        try
        {
            CFDictionaryRemoveValue(query.Handle, Constant("kSecReturnData"));
            query.AddLabel(applicationId);
            CFDictionarySetValue(query.Handle, Constant("kSecValueData"), data);
            status = SecItemAdd(query.Handle, out result);
            if (result != 0) CFRelease(result);
            // Another writer added the item between the lookup and the add, so its key is read
            // back; create is false, so this re-read cannot recurse again.
            if (status == Duplicate) return Get(applicationId, false);
            if (status != 0) throw new CryptographicException($"The Confio Keychain key could not be stored (status {status}).");
            // Returns a copy because the finally block zeroes generated before the caller gets the
            // result.
            return generated.AsSpan().ToArray();
        }
        finally
        {
            if (data != 0) CFRelease(data);
            CryptographicOperations.ZeroMemory(generated);
        }
    }

    private static nint Constant(string name)
    {
        return Marshal.ReadIntPtr(NativeLibrary.GetExport(SecurityLibrary, name));
    }

    [DllImport(Security)] private static extern int SecItemCopyMatching(nint query, out nint result);
    [DllImport(Security)] private static extern int SecItemAdd(nint query, out nint result);

    [DllImport(CoreFoundation)] private static extern nint CFDictionaryCreateMutable(nint allocator, nint capacity, nint keys, nint values);
    [DllImport(CoreFoundation)] private static extern void CFDictionarySetValue(nint dictionary, nint key, nint value);
    [DllImport(CoreFoundation)] private static extern void CFDictionaryRemoveValue(nint dictionary, nint key);
    [DllImport(CoreFoundation)] private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, uint encoding);
    [DllImport(CoreFoundation)] private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);
    [DllImport(CoreFoundation)] private static extern nint CFDataGetLength(nint data);
    [DllImport(CoreFoundation)] private static extern nint CFDataGetBytePtr(nint data);
    [DllImport(CoreFoundation)] private static extern void CFRelease(nint value);
}
