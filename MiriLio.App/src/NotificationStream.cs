/*
 * Keeps one shared background loop that opens a long-lived GET to the notifications stream, reads
 * it line by line, and raises a .NET event for each recognised "event:" line. Start cancels any
 * running loop and launches a new one with the given bearer token, while Stop only cancels. A
 * failed request or a server close leads to a reconnect after 1, 2, 4… seconds, capped at 60, and
 * the count resets once a response succeeds. Events are raised on the background thread that reads
 * the stream, not on the caller's thread.
 */
using MiriLio.App.Api;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace MiriLio.App
{
    /// <summary>
    /// Server-Sent Events client for <c>GET /user/notifications/stream</c>.
    /// Raises an event for each connection event the backend pushes, and
    /// reconnects with exponential backoff (capped at 60s) when the stream
    /// fails or closes.
    /// </summary>
    public sealed class NotificationStream : IDisposable
    {
        /// <summary>
        /// The constructor is private, so this is the only instance.
        /// </summary>
        public static NotificationStream Shared { get; } = new();

        /// <summary>
        /// Cancels the current loop. A new source is created on every Start.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Stop does not wait for this task, so the old loop ends on its own once it observes
        /// cancellation.
        /// </summary>
        private Task? _loop;

        public event EventHandler? ForceDisconnect;
        /// <summary>
        /// The argument is the number of seconds parsed from the event name, 10 by default.
        /// </summary>
        public event EventHandler<int>? TrialDisconnect;
        public event EventHandler? SubscriptionExpired;
        public event EventHandler? EmailVerified;
        /// <summary>An admin sent a message to this account.</summary>
        public event EventHandler? AdminMessage;
        /// <summary>The account's cached credentials were cleared on the
        /// server.</summary>
        public event EventHandler? CacheCleared;

        private NotificationStream()
        {
        }

        public void Start(string token)
        {
            // Cancels the previous loop first, so each Start leaves one loop listening.
            Stop();
            // Kept in a local so the lambda keeps this call's token even after a later Start
            // replaces _cts.
            var cts = new CancellationTokenSource();
            _cts = cts;
            // The token also goes to Task.Run, so a loop cancelled before it is scheduled never
            // starts.
            _loop = Task.Run(() => RunAsync(token, cts.Token), cts.Token);
        }

        public void Stop()
        {
            _cts?.Cancel();
            // Clearing the field makes repeated Stop calls harmless.
            _cts = null;
            _loop = null;
        }

        private async Task RunAsync(string token, CancellationToken ct)
        {
            // Counts consecutive failed attempts and serves as the exponent for the backoff delay.
            int retry = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The timeout is infinite because HttpClient's default of 100 seconds would
                    // cut off the open-ended stream.
                    using var http = new HttpClient
                    {
                        Timeout = Timeout.InfiniteTimeSpan
                    };
                    // The base URL is fetched again on each attempt, so a reconnect uses whatever
                    // base is current.
                    var baseUri = await ApiClient.Shared.CurrentBaseUrlAsync().ConfigureAwait(false);
                    // Uses standard relative resolution: with a base ending in "/" the path is
                    // appended, otherwise it replaces the base's last segment.
                    var uri = new Uri(baseUri, "user/notifications/stream");
                    using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

                    // ResponseHeadersRead returns as soon as the headers arrive, instead of
                    // waiting to buffer a body that never ends.
                    using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                                               .ConfigureAwait(false);
                    // A non-success status throws, which the general catch turns into a backoff.
                    resp.EnsureSuccessStatusCode();
                    // Reset only after a success status, so a clean close waits just 1 second
                    // before reconnecting.
                    retry = 0;

                    using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    using var reader = new StreamReader(stream);
                    while (!ct.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                        // The server closed the stream, which leads to the backoff and a
                        // reconnect.
                        if (line is null) break; // stream closed
                        Dispatch(line);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation from this loop's own token exits. Any other cancellation
                    // is treated as a failure and retried.
                    return;
                }
                catch
                {
                    // Fall through to backoff.
                }

                if (ct.IsCancellationRequested) return;
                // With retry at 0 the wait is 1 s, then 2, 4, 8, 16, 32, and from retry 6 (64 s)
                // it stays capped at 60 s.
                var delay = TimeSpan.FromSeconds(Math.Min(Math.Pow(2, retry), 60));
                retry++;
                // Stop during the wait ends the loop without another attempt.
                try { await Task.Delay(delay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }

        private void Dispatch(string line)
        {
            // SSE format: "event: <name>" then "data: ..." (ignored — these
            // events carry no payload) followed by a blank line.
            if (!line.StartsWith("event: ", StringComparison.Ordinal)) return;
            // "data:" lines, blank lines and any unrecognised event names are dropped without
            // raising anything.
            var name = line.Substring("event: ".Length).Trim();

            // Each name is matched by prefix, so a name can carry a suffix such as ":30".
            if (name.StartsWith("force_disconnect", StringComparison.Ordinal))
            {
                ForceDisconnect?.Invoke(this, EventArgs.Empty);
            }
            else if (name.StartsWith("trial_disconnect", StringComparison.Ordinal))
            {
                // "trial_disconnect:30" gives 30, while "trial_disconnect" or an unparsable suffix
                // keeps the 10-second default.
                int seconds = 10;
                var colon = name.IndexOf(':');
                if (colon >= 0 && int.TryParse(name.Substring(colon + 1), out var parsed))
                    seconds = parsed;
                TrialDisconnect?.Invoke(this, seconds);
            }
            else if (name.StartsWith("subscription_expired", StringComparison.Ordinal))
            {
                SubscriptionExpired?.Invoke(this, EventArgs.Empty);
            }
            else if (name.StartsWith("email_verified", StringComparison.Ordinal))
            {
                EmailVerified?.Invoke(this, EventArgs.Empty);
            }
            else if (name.StartsWith("admin_message", StringComparison.Ordinal))
            {
                AdminMessage?.Invoke(this, EventArgs.Empty);
            }
            else if (name.StartsWith("cache_cleared", StringComparison.Ordinal))
            {
                CacheCleared?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Disposing only cancels the loop, so Start can still be called on the shared instance
        /// afterwards.
        /// </summary>
        public void Dispose() => Stop();
    }
}
