namespace MiriLio.App;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Keeps the service's kill switch in step with the user's intent.
/// A desired state is delivered over the tunnel pipe and retried with back-off until the service
/// confirms it. An armed switch that the service reports as not active is surfaced through
/// <see cref="Problem"/> rather than logged into silence.
/// </summary>
internal sealed class KillSwitchSync
{
    public bool Active { get; private set; }
    public string? Problem { get; private set; }
    public event EventHandler? Changed;

    /// <summary>Re-assert an armed state at most this often — cheap, self-healing.</summary>
    private static readonly TimeSpan ReassertInterval = TimeSpan.FromSeconds(2);
    private const int MaxReleaseAttempts = 5;

    /// <summary>
    /// Window in which a non-urgent release of a confirmed armed switch waits for the desire to
    /// settle before it is delivered.
    /// </summary>
    private static readonly TimeSpan ReleaseGrace = TimeSpan.FromSeconds(1);
    private readonly TunnelClient _tunnel;
    private readonly object _gate = new();
    /// <summary>
    /// Capacity 1 makes repeated Wake calls collapse into one pending wake-up, so a burst of
    /// changes costs the loop one pass.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    private (bool Armed, bool Lan) _wanted;
    private (bool Armed, bool Lan)? _confirmed;
    private bool _urgent;
    private long _attemptsStarted, _attemptsFinished;
    private Task? _loop;

    public KillSwitchSync(TunnelClient tunnel) => _tunnel = tunnel;

    /// <summary>
    /// Declare the desired state. Cheap to call on every status poll — no pipe work happens unless
    /// <paramref name="urgent"/> is set or the desire is not yet confirmed.
    /// <paramref name="urgent"/>: a user-initiated change — delivered without the release grace.
    /// </summary>
    public void Want(bool armed, bool allowLan, bool urgent = false)
    {
        lock (_gate)
        {
            var want = (armed, allowLan);
            // The early return needs only some recorded reply, not one equal to the desire. A
            // failed delivery resets it to null, so the next poll wakes the loop again.
            if (_wanted == want && _confirmed is not null && !urgent) return;
            _wanted = want;
            // OR-ed, so a later non-urgent call cannot clear a pending urgent one. Only the loop
            // clears it, when it starts a delivery.
            _urgent |= urgent;
            // The loop starts on the first Want and never ends. FlushAsync before that returns at
            // once.
            _loop ??= Task.Run(RunAsync);
        }
        Wake();
    }

    /// <summary>
    /// Deliver any pending desire and resolve what the service says — bounded by <paramref name="timeout"/>.
    /// For code that is about to act on the service's state itself.
    /// Always resolves; never throws — nothing pending, or a service that cannot be reached, just returns.
    /// </summary>
    public async Task FlushAsync(TimeSpan timeout)
    {
        long target;
        lock (_gate)
        {
            if (_loop is null) return;
            _urgent = true; // no release grace: the delivery runs at once
            // If an attempt is in flight (started 3, finished 2), the target is 4. The flight
            // already running does not count; one that began after this call must finish.
            target = _attemptsStarted + 1;
        }
        Wake();

        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            lock (_gate)
            {
                // This also ends the wait when the reply already matches the desire and nothing is
                // in flight. A zero timeout returns without waiting.
                var resolved = _confirmed == _wanted && _attemptsFinished == _attemptsStarted;
                if (_attemptsFinished >= target || resolved) break;
            }
            await Task.Delay(50).ConfigureAwait(false);
        }
    }

    private void Wake()
    {
        // The count check avoids the exception in the usual case. The catch covers a Release
        // racing between check and call.
        try { if (_wake.CurrentCount == 0) _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    private async Task RunAsync()
    {
        // attempt counts consecutive failed deliveries and drives the back-off. releaseAttempts
        // counts failed releases only.
        for (int attempt = 0, releaseAttempts = 0; ; )
        {
            try
            {
                (bool Armed, bool Lan) tried;
                bool urgent, confirmed, confirmedArmed;
                // Snapshot under the lock. The pipe call runs outside it.
                lock (_gate)
                {
                    tried = _wanted;
                    urgent = _urgent;
                    confirmed = _confirmed == tried;
                    confirmedArmed = _confirmed is (true, _);
                }

                // A confirmed release needs no work until the desire changes.
                if (confirmed && !tried.Armed)
                {
                    await _wake.WaitAsync().ConfigureAwait(false);
                    continue;
                }

                // A non-urgent release of an armed switch waits briefly: a changed desire starts over.
                if (!tried.Armed && !urgent && confirmedArmed)
                {
                    await _wake.WaitAsync(ReleaseGrace).ConfigureAwait(false);
                    lock (_gate)
                    {
                        // If woken early by Flush with the same desire, it falls through and
                        // delivers.
                        if (_wanted != tried) continue;
                    }
                }

                lock (_gate)
                {
                    // Re-read, since the desire may have changed during the grace wait.
                    tried = _wanted;
                    _urgent = false;
                    _attemptsStarted++;
                }
                var delivered = false;
                var settled = false;
                try
                {
                    var reply = await _tunnel.SetKillSwitchAsync(tried.Armed, tried.Lan).ConfigureAwait(false);
                    delivered = true;
                    attempt = 0;
                    releaseAttempts = 0;
                    // This records the service's state, not the one sent. A mismatch leaves the
                    // desire unconfirmed and is retried.
                    lock (_gate) _confirmed = (reply.Armed, reply.AllowLan);
                    settled = (reply.Armed, reply.AllowLan) == tried;
                    Report(reply.Armed && reply.Active,
                           reply.Armed && !reply.Active ? (reply.Error ?? "not active") : null);
                }
                catch (Exception x)
                {
                    attempt++;
                    // Only the first failure of a streak, and every tenth, is said aloud.
                    lock (_gate) _confirmed = null;
                    // Logs on attempts 1, 10, 20 and so on.
                    if (attempt == 1 || attempt % 10 == 0)
                        App.LogStartup($"kill switch: {(tried.Armed ? "arm" : "release")} not delivered ({x.GetType().Name}: {x.Message})");

                    // A release that keeps failing is taken as done, so it is not retried forever.
                    if (!tried.Armed && ++releaseAttempts >= MaxReleaseAttempts)
                    {
                        // Only if the desire is still this same release.
                        lock (_gate) { if (_wanted == tried) _confirmed = tried; }
                        releaseAttempts = 0;
                    }
                    Report(false, null);
                }
                finally { lock (_gate) _attemptsFinished++; }

                // Failures back off 2, 4, 8, 16, then 30 s (32 capped). A success re-asserts every
                // 2 s.
                var delay = delivered ? ReassertInterval : TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(attempt, 5)));
                // A release the service confirmed waits for a change, not a timer. One it answered
                // with another state, or did not answer, is retried after the delay.
                if (tried.Armed || !settled) await _wake.WaitAsync(delay).ConfigureAwait(false);
            }
            catch (Exception x)
            {
                App.LogStartup($"kill switch: sync loop error ({x.GetType().Name}: {x.Message})");
                // Pausing keeps an unexpected error from turning the endless loop into a spin.
                await Task.Delay(1000).ConfigureAwait(false);
            }
        }
    }

    private void Report(bool active, string? problem)
    {
        bool changed;
        lock (_gate)
        {
            changed = Active != active || Problem != problem;
            // Logs only when the text changes, so the 2 s re-assert does not repeat it.
            if (problem is not null && Problem != problem)
                App.LogStartup("kill switch: armed but not active — " + problem);
            Active = active;
            Problem = problem;
        }
        // Raised after the lock is released, so handlers may call back into this class.
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }
}
