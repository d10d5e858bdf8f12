// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Klukule.IO;

public static class SingleInstanceMutex
{
    /// <summary>
    /// Completes once the named system-wide mutex is owned; it stays owned until the result is disposed.
    /// A mutex belongs to the thread that acquired it, so a dedicated thread acquires, holds and releases it.
    /// </summary>
    public static Task<IDisposable> AcquireAsync(string name, CancellationToken cancellationToken = default)
    {
        var acquired = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
        var holder = new Holder();
        holder.Thread = new Thread(() =>
        {
            Mutex mutex;
            try
            {
                mutex = new Mutex(false, name);
            }
            catch (Exception e)
            {
                acquired.TrySetException(e);
                return;
            }

            using (mutex)
            {
                // Waiting on a named mutex together with another handle is not supported everywhere, so the wait is
                // sliced to notice cancellation.
                while (!TryWait(mutex, cancellationToken.CanBeCanceled ? 200 : Timeout.Infinite))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        acquired.TrySetCanceled(cancellationToken);
                        return;
                    }
                }

                acquired.TrySetResult(holder);
                holder.Release.Wait();
                mutex.ReleaseMutex();
            }
        })
        {
            IsBackground = true,
            Name = "SingleInstanceMutex " + name,
        };
        holder.Thread.Start();
        return acquired.Task;
    }

    private static bool TryWait(Mutex mutex, int timeout)
    {
        try
        {
            return mutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without releasing it; the mutex is ours now.
            return true;
        }
    }

    private sealed class Holder : IDisposable
    {
        public Thread Thread { get; set; } = null!;

        public ManualResetEventSlim Release { get; } = new(false);

        public void Dispose()
        {
            Release.Set();
            // The mutex is released when Dispose returns, so a process may exit right after.
            if (Thread != System.Threading.Thread.CurrentThread)
                Thread.Join();
        }
    }
}
