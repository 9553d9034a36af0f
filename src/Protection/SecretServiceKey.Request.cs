using System.Runtime.InteropServices;

namespace Confio.Protection;

internal static partial class SecretServiceKey
{
    /// <summary>
    /// The identity of the key, as in KeychainKey: the service and the application id as account.
    /// The caller releases the table, which frees the duplicated strings.
    /// </summary>
    private static unsafe nint Attributes(string applicationId)
    {
        var attributes = g_hash_table_new_full(&Hash, &Equal, &Free, &Free);
        g_hash_table_insert(attributes, g_strdup("service"), g_strdup("Confio.Aes256Gcm.v1"));
        g_hash_table_insert(attributes, g_strdup("account"), g_strdup(applicationId));
        return attributes;
    }

    private sealed partial class Request
    {
        /// <summary>
        /// The thread body: starts the lookup or the store on this thread's own main context, runs
        /// the loop until Completed quits it, releases everything, then completes the task.
        /// </summary>
        private unsafe void Run()
        {
            var handle = GCHandle.Alloc(this);
            nint context = 0, cancellable = 0, attributes = 0, value = 0;
            var registration = default(CancellationTokenRegistration);
            try
            {
                context = g_main_context_new();
                g_main_context_push_thread_default(context);
                _loop = g_main_loop_new(context, 0);
                cancellable = g_cancellable_new();
                registration = Token.Register(() => g_cancellable_cancel(cancellable));
                attributes = Attributes(applicationId);
                if (IsWrite)
                {
                    value = secret_value_new(writeKey!, writeKey!.Length, "application/octet-stream");
                    secret_password_storev_binary(0, attributes, "default", "Confio " + applicationId, value, cancellable, &Completed, GCHandle.ToIntPtr(handle));
                }
                else secret_password_lookupv(0, attributes, cancellable, &Completed, GCHandle.ToIntPtr(handle));
                g_main_loop_run(_loop);
            }
            catch (Exception exception) { _error = exception; }
            finally
            {
                // Waits for a cancellation callback that is running, so the cancellable outlives it.
                registration.Dispose();
                if (value != 0) secret_value_unref(value);
                if (attributes != 0) g_hash_table_unref(attributes);
                if (cancellable != 0) g_object_unref(cancellable);
                if (_loop != 0) g_main_loop_unref(_loop);
                if (context != 0)
                {
                    g_main_context_pop_thread_default(context);
                    g_main_context_unref(context);
                }

                handle.Free();
            }

            if (_error is not null) _completion.SetException(_error);
            else _completion.SetResult(_result);
        }
    }
}
