// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Klukule.IO;

/// <summary>The time source of a program and its periodic work.</summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }

    /// <summary>
    /// Creates a stopped ticker that, once started, waits <paramref name="delay"/>, calls <paramref name="tick"/>, then
    /// waits the returned delay before the next call; a null return ends it. An exception from the tick is logged and
    /// the ticker goes on after its last delay. <typeparamref name="T"/> names the owner in log lines.
    /// </summary>
    ITicker AddTicker<T>(TimeSpan delay, Func<CancellationToken, ValueTask<TimeSpan?>> tick, ILogger logger);
}

/// <summary>A periodic callback created by <see cref="IClock.AddTicker{T}"/>.</summary>
public interface ITicker : IAsyncDisposable
{
    /// <summary>Starts the loop and returns at once; does nothing while it runs.</summary>
    Task StartAsync();

    /// <summary>Cancels the loop and waits until a running tick has returned; it may be started again.</summary>
    Task StopAsync();
}

/// <summary>Real time.</summary>
public sealed class Clock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public ITicker AddTicker<T>(TimeSpan delay, Func<CancellationToken, ValueTask<TimeSpan?>> tick, ILogger logger)
        => new Ticker(delay, tick, logger, typeof(T).Name);

    private sealed class Ticker : ITicker
    {
        // Task.Delay takes at most int.MaxValue milliseconds on .NET Framework.
        private static readonly TimeSpan s_maxDelay = TimeSpan.FromMilliseconds(int.MaxValue);

        private readonly TimeSpan _delay;
        private readonly Func<CancellationToken, ValueTask<TimeSpan?>> _tick;
        private readonly ILogger _logger;
        private readonly string _owner;
        private readonly object _lock = new();
        private CancellationTokenSource? _cancellation;
        private Task? _loop;

        public Ticker(TimeSpan delay, Func<CancellationToken, ValueTask<TimeSpan?>> tick, ILogger logger, string owner)
        {
            _delay = delay;
            _tick = tick;
            _logger = logger;
            _owner = owner;
        }

        public Task StartAsync()
        {
            lock (_lock)
            {
                if (_loop is { IsCompleted: false })
                    return Task.CompletedTask;
                _cancellation?.Dispose();
                _cancellation = new CancellationTokenSource();
                var token = _cancellation.Token;
                _loop = Task.Run(() => RunAsync(token));
            }
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            Task? loop;
            CancellationTokenSource? cancellation;
            lock (_lock)
            {
                loop = _loop;
                cancellation = _cancellation;
                _loop = null;
                _cancellation = null;
            }
            if (loop == null || cancellation == null)
                return;

            cancellation.Cancel();
            await loop.ConfigureAwait(false);
            cancellation.Dispose();
        }

        public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            var delay = _delay;
            try
            {
                while (true)
                {
                    for (var left = delay; left > TimeSpan.Zero; left -= s_maxDelay)
                        await Task.Delay(left < s_maxDelay ? left : s_maxDelay, cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        var next = await _tick(cancellationToken).ConfigureAwait(false);
                        if (next == null)
                            return;
                        delay = next.Value;
                    }
                    catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogError(e, "Tick of {Owner} failed", _owner);
                    }
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                // Stopped, while waiting or while a tick was running.
            }
        }
    }
}

/// <summary>A clock whose time moves only by <see cref="AdvanceAsync"/>, which runs the tickers that fall due.</summary>
public sealed class FakeClock : IClock
{
    private readonly object _lock = new();
    private readonly List<FakeTicker> _tickers = new();
    private DateTimeOffset _now;

    public FakeClock() : this(DateTimeOffset.UtcNow)
    {
    }

    public FakeClock(DateTimeOffset start)
    {
        _now = start;
    }

    public DateTimeOffset UtcNow
    {
        get
        {
            lock (_lock)
                return _now;
        }
    }

    public ITicker AddTicker<T>(TimeSpan delay, Func<CancellationToken, ValueTask<TimeSpan?>> tick, ILogger logger)
    {
        var ticker = new FakeTicker(this, delay, tick, logger, typeof(T).Name);
        lock (_lock)
            _tickers.Add(ticker);
        return ticker;
    }

    /// <summary>
    /// Moves time forward by <paramref name="by"/>, running every started ticker due inside the window in time order,
    /// each with UtcNow at its run time and awaited before the next.
    /// </summary>
    public async Task AdvanceAsync(TimeSpan by)
    {
        DateTimeOffset end;
        lock (_lock)
            end = _now + by;

        while (true)
        {
            FakeTicker? due;
            lock (_lock)
            {
                due = _tickers.Where(x => x.NextRun != null && x.NextRun <= end).OrderBy(x => x.NextRun).FirstOrDefault();
                if (due == null)
                    break;
                if (due.NextRun > _now)
                    _now = due.NextRun.Value;
            }
            await due.RunAsync().ConfigureAwait(false);
        }

        lock (_lock)
            _now = end;
    }

    private sealed class FakeTicker : ITicker
    {
        private readonly FakeClock _clock;
        private readonly TimeSpan _delay;
        private readonly Func<CancellationToken, ValueTask<TimeSpan?>> _tick;
        private readonly ILogger _logger;
        private readonly string _owner;
        private CancellationTokenSource _cancellation = new();
        private TimeSpan _lastDelay;
        private Task _running = Task.CompletedTask;

        public FakeTicker(FakeClock clock, TimeSpan delay, Func<CancellationToken, ValueTask<TimeSpan?>> tick, ILogger logger, string owner)
        {
            _clock = clock;
            _delay = delay;
            _tick = tick;
            _logger = logger;
            _owner = owner;
        }

        /// <summary>When the next tick is due; null while stopped or running.</summary>
        public DateTimeOffset? NextRun { get; private set; }

        private bool Started { get; set; }

        public Task StartAsync()
        {
            lock (_clock._lock)
            {
                if (Started)
                    return Task.CompletedTask;
                Started = true;
                _cancellation = new CancellationTokenSource();
                _lastDelay = _delay;
                NextRun = _clock._now + _delay;
            }
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            Task running;
            lock (_clock._lock)
            {
                if (!Started)
                    return;
                Started = false;
                NextRun = null;
                _cancellation.Cancel();
                running = _running;
            }
            await running.ConfigureAwait(false);
        }

        public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

        public Task RunAsync()
        {
            lock (_clock._lock)
            {
                NextRun = null;
                var token = _cancellation.Token;
                // Run outside the lock, so the tick may use the clock from any thread.
                _running = Task.Run(() => TickAsync(token));
                return _running;
            }
        }

        private async Task TickAsync(CancellationToken cancellationToken)
        {
            TimeSpan? next;
            try
            {
                next = await _tick(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (!cancellationToken.IsCancellationRequested)
                    _logger.LogError(e, "Tick of {Owner} failed", _owner);
                next = _lastDelay;
            }

            lock (_clock._lock)
            {
                if (cancellationToken.IsCancellationRequested || !Started)
                    return;
                if (next == null)
                {
                    Started = false;
                    return;
                }
                _lastDelay = next.Value;
                NextRun = _clock._now + next.Value;
            }
        }
    }
}
