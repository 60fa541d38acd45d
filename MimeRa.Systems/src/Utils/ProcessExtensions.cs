/*
 * Waits for a process to exit but gives up after a timeout, returning true on exit and false when
 * either the timeout or the caller's token cancels the wait. On false the process keeps running.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;

using System.Diagnostics;
using System;

namespace MimeRa.Systems.Utils
{
    public static class ProcessExtensions
    {
        public static async Task<bool> WaitForExitAsync(
            this Process process,
            TimeSpan timeout,
            CancellationToken cancellationToken = default)
        {
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                cts.CancelAfter(timeout);

                try
                {
                    // Resolves to the built-in Process.WaitForExitAsync(CancellationToken),
                    // because instance methods win over extension methods, so this does not
                    // recurse.
                    await process.WaitForExitAsync(cts.Token);
                    return true;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }
            finally
            {
                cts?.Dispose();
            }
        }
    }
}
