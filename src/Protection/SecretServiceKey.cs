/*
 * Fetches, and on request creates, a per-application 32-byte key held in the Linux Secret Service,
 * calling libsecret and GLib through P/Invoke. The synchronous path calls the blocking libsecret
 * functions directly. The asynchronous path hands each lookup or store to a Request, which runs on
 * its own background thread and collects the outcome in its Completed callback. Both paths look
 * the entry up first, and generate and store a random key only when nothing is found and create is
 * set; a FileStore lock is held for that whole sequence. Native errors become
 * CryptographicException or OperationCanceledException, and a missing library or export becomes
 * PlatformNotSupportedException.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Confio.Internal;

namespace Confio.Protection;

[SupportedOSPlatform("linux")]
internal static partial class SecretServiceKey
{
    /// <summary>
    /// Shared-object names of the native libraries. They are resolved only when an import is first
    /// called, so a missing one surfaces as DllNotFoundException inside Get or GetAsync.
    /// </summary>
    private const string Secret = "libsecret-1.so.0";
    private const string Glib = "libglib-2.0.so.0";
    private const string Gio = "libgio-2.0.so.0";
    private const string GObject = "libgobject-2.0.so.0";
    /// <summary>
    /// Code of the cancelled error in the GIO error domain; CheckError matches it to turn a
    /// cancelled native operation into OperationCanceledException.
    /// </summary>
    private const int IoErrorCancelled = 19;
    /// <summary>
    /// Length in bytes of every key this class generates or accepts; Read rejects a stored entry of
    /// any other length.
    /// </summary>
    private const int KeyLength = 32;

    /// <summary>
    /// Returns the stored key, or, when create is set and no entry exists, generates and stores
    /// one; the caller receives its own array.
    /// </summary>
    internal static byte[] Get(string applicationId, bool create)
    {
        // A libsecret that is absent, or that lacks the exported functions, is reported as
        // PlatformNotSupportedException; every other exception passes through unchanged.
        try { return GetCore(applicationId, create); }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { throw Unavailable(); }
    }

    private static byte[] GetCore(string applicationId, bool create)
    {
        // The lock is taken only when a key may be created, and the using keeps it held until the
        // method returns, covering both the lookup and any store; read-only calls take no lock.
        using var coordination = create ? FileStore.Acquire(LockPath(applicationId)) : null;
        // The attribute table is used by both the lookup and the store, and it is released only in
        // the outer finally after both.
        var attributes = Attributes(applicationId);
        try
        {
            // Schema and cancellable are passed as 0, so the lookup matches on the attribute table
            // alone and cannot be cancelled; a 0 result with no error means no entry was found.
            var value = secret_password_lookupv_binary_sync(0, attributes, 0, out var error);
            CheckError(error, default);
            // Read takes over value, releasing it on every path, and returns null when nothing was
            // found.
            var stored = Read(value);
            if (stored is not null) return stored;
            // Without create, a missing entry is an error rather than null, because there is then
            // no key to decrypt with.
            if (!create) throw MissingKey();

            var generated = RandomNumberGenerator.GetBytes(KeyLength);
            value = secret_value_new(generated, generated.Length, "application/octet-stream");
            try
            {
                // Stores into the default collection under a label made of "Confio " plus the id,
                // so an id of app gives the label "Confio app".
                var success = secret_password_storev_binary_sync(0, attributes, "default", "Confio " + applicationId, value, 0, out error);
                CheckError(error, default);
                // A zero return with no GError still counts as a failed store.
                if (success == 0) throw new CryptographicException("The Confio Secret Service key could not be stored.");
                // A copy is returned because the finally below zeroes generated before the caller
                // sees the result.
                return generated.AsSpan().ToArray();
            }
            finally
            {
                // The native value is released and the generated bytes are wiped whether the store
                // succeeds or throws.
                secret_value_unref(value);
                CryptographicOperations.ZeroMemory(generated);
            }
        }
        finally { g_hash_table_unref(attributes); }
    }

    /// <summary>
    /// Asynchronous counterpart of Get, with the same create rules and the same mapping of
    /// missing-library errors. The native calls run on a separate thread, so awaiting here does not
    /// block the caller's thread.
    /// </summary>
    internal static async Task<byte[]> GetAsync(string applicationId, bool create, CancellationToken cancellationToken)
    {
        try { return await GetCoreAsync(applicationId, create, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { throw Unavailable(); }
    }

    private static async Task<byte[]> GetCoreAsync(string applicationId, bool create, CancellationToken cancellationToken)
    {
        // The lock is acquired asynchronously and only when create is set. It is held across both
        // the lookup request and the store request below.
        using var coordination = create ? await FileStore.AcquireAsync(LockPath(applicationId), cancellationToken).ConfigureAwait(false) : null;
        // A null writeKey makes the request a lookup, which completes with the stored key or with
        // null.
        var stored = await Request.Start(applicationId, null, cancellationToken).ConfigureAwait(false);
        if (stored is not null) return stored;
        if (!create) throw MissingKey();

        var generated = RandomNumberGenerator.GetBytes(KeyLength);
        try
        {
            // The store request's result value is not used; a failure arrives as an exception from
            // the awaited task.
            await Request.Start(applicationId, generated, cancellationToken).ConfigureAwait(false);
            // A copy is returned because generated is zeroed in the finally.
            return generated.AsSpan().ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(generated); }
    }

    /// <summary>
    /// Gives the per-application lock path; for example, an id of app gives
    /// &lt;LocalApplicationData&gt;/Confio/app/user-key.
    /// </summary>
    private static string LockPath(string applicationId)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Confio", applicationId, "user-key");

    private static CryptographicException MissingKey()
        => new("The Confio Secret Service key was not found. Restore the original key before reading encrypted configuration.");

    private static PlatformNotSupportedException Unavailable()
        => new("Default Linux protection requires libsecret 0.19 or later and an accessible Secret Service. Supply an encryptionKey when no user key service is available.");

    /// <summary>
    /// Takes ownership of a SecretValue handle. A handle of 0 yields null; otherwise the bytes are
    /// copied into a new managed array, and the handle is released on every path, including a
    /// failed length check.
    /// </summary>
    private static byte[]? Read(nint value)
    {
        if (value == 0) return null;
        try
        {
            var data = secret_value_get(value, out var length);
            // The reported length must be exactly KeyLength before any bytes are copied, so a
            // shorter native buffer is never read past its end.
            if (length != KeyLength) throw new CryptographicException("The Secret Service entry is not a valid Confio encryption key.");
            var key = new byte[KeyLength];
            Marshal.Copy(data, key, 0, key.Length);
            return key;
        }
        finally { secret_value_unref(value); }
    }

    /// <summary>
    /// Turns a GError into an exception and frees it; the code is read before the finally frees the
    /// struct. The token only labels the cancellation exception, and the synchronous path passes
    /// default.
    /// </summary>
    private static void CheckError(nint error, CancellationToken cancellationToken)
    {
        if (error == 0) return;
        try
        {
            if (g_error_matches(error, g_io_error_quark(), IoErrorCancelled) != 0) throw new OperationCanceledException(cancellationToken);
            // Offset 4 is the code field of GError, which follows the 32-bit domain quark.
            throw new CryptographicException($"The Secret Service operation failed (code {Marshal.ReadInt32(error, 4)}). Check the user session, service availability and access permissions.");
        }
        finally { g_error_free(error); }
    }

    /// <summary>
    /// Hash, Equal and Free wrap g_str_hash, g_str_equal and g_free as cdecl functions whose shapes
    /// match the callbacks that g_hash_table_new_full accepts.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static uint Hash(nint text) => g_str_hash(text);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int Equal(nint left, nint right) => g_str_equal(left, right);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void Free(nint value) => g_free(value);

    [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint secret_password_lookupv_binary_sync(nint schema, nint attributes, nint cancellable, out nint error);

    [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
    private static extern int secret_password_storev_binary_sync(nint schema, nint attributes, [MarshalAs(UnmanagedType.LPUTF8Str)] string collection,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string label, nint value, nint cancellable, out nint error);

    /// <summary>
    /// The asynchronous start calls return at once and later invoke callback with data; Completed
    /// has this callback shape and expects data to be a GCHandle to its Request.
    /// </summary>
    [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern void secret_password_lookupv(nint schema, nint attributes, nint cancellable,
        delegate* unmanaged[Cdecl]<nint, nint, nint, void> callback, nint data);

    [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern void secret_password_storev_binary(nint schema, nint attributes, [MarshalAs(UnmanagedType.LPUTF8Str)] string collection,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string label, nint value, nint cancellable, delegate* unmanaged[Cdecl]<nint, nint, nint, void> callback, nint data);

    /// <summary>
    /// The finishers are called from Completed with the callback's result argument to get the
    /// looked-up value or the store outcome, plus any GError.
    /// </summary>
    [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint secret_password_lookup_binary_finish(nint result, out nint error);

    [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
    private static extern int secret_password_store_finish(nint result, out nint error);

    [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint secret_value_new(byte[] value, nint length, [MarshalAs(UnmanagedType.LPUTF8Str)] string contentType);

    [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint secret_value_get(nint value, out nuint length);

    [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
    private static extern void secret_value_unref(nint value);

    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe nint g_hash_table_new_full(delegate* unmanaged[Cdecl]<nint, uint> hash,
        delegate* unmanaged[Cdecl]<nint, nint, int> equal, delegate* unmanaged[Cdecl]<nint, void> keyFree, delegate* unmanaged[Cdecl]<nint, void> valueFree);

    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern uint g_str_hash(nint value);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern int g_str_equal(nint left, nint right);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern void g_free(nint value);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern nint g_strdup([MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern int g_hash_table_insert(nint table, nint key, nint value);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern void g_hash_table_unref(nint table);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern int g_error_matches(nint error, uint domain, int code);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern void g_error_free(nint error);
    /// <summary>
    /// Supplies the error domain that CheckError tests for cancellation.
    /// </summary>
    [DllImport(Gio, CallingConvention = CallingConvention.Cdecl)] private static extern uint g_io_error_quark();
    /// <summary>
    /// GCancellable handles can be passed as the cancellable argument of the asynchronous calls;
    /// the synchronous calls above pass 0 instead.
    /// </summary>
    [DllImport(Gio, CallingConvention = CallingConvention.Cdecl)] private static extern nint g_cancellable_new();
    [DllImport(Gio, CallingConvention = CallingConvention.Cdecl)] private static extern void g_cancellable_cancel(nint cancellable);
    [DllImport(GObject, CallingConvention = CallingConvention.Cdecl)] private static extern void g_object_unref(nint value);

    /// <summary>
    /// GIO delivers an asynchronous callback through the main context that was thread-default when
    /// the call began, so a thread needs its own context and loop to receive it.
    /// </summary>
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern nint g_main_context_new();
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern void g_main_context_push_thread_default(nint context);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern void g_main_context_pop_thread_default(nint context);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern void g_main_context_unref(nint context);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern nint g_main_loop_new(nint context, int running);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern void g_main_loop_run(nint loop);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern void g_main_loop_quit(nint loop);
    [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)] private static extern void g_main_loop_unref(nint loop);

    private sealed partial class Request(string applicationId, byte[]? writeKey, CancellationToken cancellationToken)
    {
        /// <summary>
        /// Continuations are queued rather than run inline on whichever thread sets the result.
        /// </summary>
        private readonly TaskCompletionSource<byte[]?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Main loop handle; Completed quits it once the native operation has finished.
        /// </summary>
        private nint _loop;
        /// <summary>
        /// Outcome written by Completed: either the key read by a lookup, or the exception raised
        /// while finishing either kind of request.
        /// </summary>
        private byte[]? _result;
        private Exception? _error;

        /// <summary>
        /// A request stores writeKey when it is non-null and performs a lookup otherwise; Completed
        /// uses this to choose the matching finish function.
        /// </summary>
        private bool IsWrite => writeKey is not null;

        private CancellationToken Token => cancellationToken;

        /// <summary>
        /// Checks cancellation before any thread starts, then runs the request on a new background
        /// thread that will not keep the process alive, and returns the task that the request
        /// completes.
        /// </summary>
        internal static Task<byte[]?> Start(string applicationId, byte[]? writeKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var request = new Request(applicationId, writeKey, cancellationToken);
            new Thread(request.Run) { IsBackground = true, Name = "Confio Secret Service" }.Start();
            return request._completion.Task;
        }

        [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
        private static void Completed(nint source, nint result, nint data)
        {
            // Data carries a GCHandle to the Request, which is how this static callback reaches
            // the per-request state.
            var request = (Request)GCHandle.FromIntPtr(data).Target!;
            // Exceptions must not escape an UnmanagedCallersOnly method, so any failure is kept in
            // _error; the loop is quit on every path so that whatever runs it can return.
            try
            {
                if (request.IsWrite)
                {
                    var stored = secret_password_store_finish(result, out var error);
                    CheckError(error, request.Token);
                    // A zero return with no GError is still reported as a failed store.
                    if (stored == 0) throw new CryptographicException("The Confio Secret Service key could not be stored.");
                }
                else
                {
                    var value = secret_password_lookup_binary_finish(result, out var error);
                    CheckError(error, request.Token);
                    // Read also releases value and rejects entries whose length is not KeyLength.
                    request._result = Read(value);
                }
            }
            catch (Exception exception) { request._error = exception; }
            finally { g_main_loop_quit(request._loop); }
        }
    }
}
