// =============================================================================
// Recap — NinjaTrader 8  ->  Recap trade-recap sidecar  (AddOn variant)
// =============================================================================
// A NinjaTrader AddOn that observes every NinjaTrader order execution and POSTs
// one Recap fill JSON per execution to the local Recap sidecar:
//   POST <base_url>/v1/fills  with header Authorization: Bearer <token>
//   and header X-Recap-Sidecar: ninjatrader/<version>
// Position changes are posted as snapshots to <base_url>/v1/position.
//
// LIFECYCLE / THREADING MODEL
//   AddOnBase.OnStateChange starts the add-on at State.Configure / State.Active. We
//   subscribe to Account.ExecutionUpdate and Account.PositionUpdate for every account,
//   map each qualifying event to JSON, and hand it to a single background worker thread
//   via a BlockingCollection. POSTing NEVER blocks NT8 event threads: handlers only
//   map + enqueue; the worker does all network I/O and retries transient failures with
//   backoff while the add-on is running.
//
// DEDUPE
//   Already-queued fill_ids are kept in memory only, so a re-delivered execution never
//   posts twice in one session.
//
// CONFIG (all optional; defaults target a local Recap sidecar with no token override):
//   %LOCALAPPDATA%\Recap\sidecar-ninjatrader.config.json

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.IO;
using System.Globalization;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>
    /// Forwards every NinjaTrader order execution to the local Recap sidecar for
    /// automatic trade clipping. See the file header for lifecycle and threading
    /// details.
    /// </summary>
    public class RecapSidecar : AddOnBase
    {
        // ----- sidecar integration version (reported in the X-Recap-Sidecar header) -----
        private const string SIDECAR_VERSION = "1.2.1";

        private const string DefaultBaseUrl = "http://127.0.0.1:8765";

        // Settings; overridable from the config file.
        private bool enabled = true;

        private string baseUrlOverride = "";

        private string tokenOverride = "";

        private bool forwardExisting;

        private string accountFilter = "";

        private bool normalizeSymbol = true;

        private bool verbose = true;

        // Per-request timeout and post-transient-failure retry delay.
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan RetryBackoff    = TimeSpan.FromSeconds(3);

        // Single shared client (HttpClient is thread-safe). 15s timeout caps a stalled call
        // so a dead connection can't hold the worker thread.
        private static readonly HttpClient Http = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient();
            client.Timeout = RequestTimeout;
            return client;
        }

        // Memory-only dedupe of already-queued fill ids for the add-on's lifetime.
        private readonly HashSet<string> seenFillIds = new HashSet<string>(StringComparer.Ordinal);

        // All NT account status/execution/position handlers may run on NinjaTrader threads.
        private readonly HashSet<Account> hookedAccounts = new HashSet<Account>();
        private readonly Dictionary<string, long> lastQueuedNet = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly object stateLock = new object();

        // Set once Start() has run.
        private bool started;

        // Set false at State==Terminated; worker exits when this is false.
        private volatile bool running;

        // The background consumer + its feed. Only non-null once Start() has enabled forwarding.
        private Thread worker;
        private BlockingCollection<PendingPost> queue;

        // AppData sidecar log. Null before Start().
        private string logFilePath;
        private readonly object logLock = new object();

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name         = "Recap Sidecar";
                Description  = "Forwards NinjaTrader order executions to the local Recap app (POST /v1/fills) for automatic trade clipping. " +
                               "Configure via %LOCALAPPDATA%\\Recap\\sidecar-ninjatrader.config.json.";
            }
            else if (State == State.Configure || State == State.Active)
            {
                Start();
            }
            else if (State == State.Terminated)
            {
                Stop();
            }
        }

        // --------------------------------------------------------------- lifecycle
        private void Start()
        {
            lock (stateLock)
            {
                // Configure and Active both call Start, so this flag makes the second call a
                // no-op. It is never reset, so a later Configure/Active after Terminated does not
                // start again on this instance.
                if (started) return;
                started = true;
            }
        
            try
            {
                logFilePath = BuildLocalAppDataPath(@"logs\sidecar-ninjatrader.log");
        
                // Config is advisory; never let it stop startup.
                LoadConfig();
        
                if (!enabled)
                {
                    LogNotable("Recap: disabled via config; not forwarding fills.", LogLevel.Information);
                    return;
                }
        
                // running must be true before any account is hooked, because every handler returns
                // early while it is false.
                running = true;
                queue = new BlockingCollection<PendingPost>();
        
                worker = new Thread(WorkerLoop);
                worker.IsBackground = true;
                worker.Name = "RecapSidecarWorker";
                worker.Start();
        
                // Hook accounts whose status changes later.
                Account.AccountStatusUpdate += OnAccountStatusUpdate;
        
                // Hook already-known accounts immediately.
                lock (Account.All)
                    foreach (Account a in Account.All)
                        HookAccount(a);
        
                // This endpoint is only used for the startup log line; requests resolve their
                // endpoint again on every attempt.
                string baseUrl = baseUrlOverride.Length > 0
                    ? baseUrlOverride
                    : Recap.SidecarCore.ExtractJsonStringField(ReadDiscoveryFile(), "base_url");
        
                if (string.IsNullOrEmpty(baseUrl))
                    baseUrl = "(none: sidecar.json not found - is Recap running?)";
        
                LogNotable("Recap: initialized. " +
                                  "forward-existing=" + (forwardExisting ? "Yes" : "No") +
                                  "; account-filter=" + (accountFilter.Length > 0 ? "'" + accountFilter + "'" : "(all)") +
                                  "; endpoint=" + baseUrl,
                                  LogLevel.Information);
            }
            catch (Exception ex)
            {
                // Important: do not rethrow.
                LogNotable("Recap: failed to start: " + ex.Message, LogLevel.Error);
            }
        }

        private void Stop()
        {
            try
            {
                // Clearing running first makes handlers stop enqueueing and lets the worker's
                // poll, retry loop and backoff sleep exit.
                running = false;

                try { Account.AccountStatusUpdate -= OnAccountStatusUpdate; } catch { }

                lock (stateLock)
                {
                    foreach (Account a in hookedAccounts)
                    {
                        try { a.ExecutionUpdate -= OnExecutionUpdate; } catch { }
                        try { a.PositionUpdate -= OnPositionUpdate; } catch { }
                    }
                    hookedAccounts.Clear();
                }

                // CompleteAdding makes later Add calls from late handlers throw, which their own
                // catch blocks log.
                if (queue != null) { try { queue.CompleteAdding(); } catch { } }

                // Give the worker a bounded window to shut down so NT8 termination can't hang.
                if (worker != null)
                {
                    // The join is bounded at 5 seconds; an HTTP call in flight can take up to the
                    // 15 second timeout, so the worker may outlive Stop.
                    try { worker.Join(TimeSpan.FromSeconds(5)); } catch { }
                }

                // Surface fills that never got delivered (sidecar/app unreachable).
                int unsent = 0;
                // Counts only posts never taken by the worker; a post abandoned mid-retry was
                // already taken and is not included.
                if (queue != null) { try { unsent = queue.Count; } catch { } }
                if (unsent > 0)
                {
                    LogNotable("Recap: shutdown with " + unsent +
                                      " unsent fill(s) still queued; these were not forwarded (was Recap reachable?).",
                                      LogLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                LogNotable("Recap: error during shutdown: " + ex.Message, LogLevel.Warning);
            }
        }
        
        private void OnAccountStatusUpdate(object sender, AccountStatusEventArgs e)
        {
            try
            {
                if (!running || e == null || e.Account == null)
                    return;
        
                HookAccount(e.Account);
            }
            catch (Exception ex)
            {
                LogNotable("Recap: error in account-status handler: " + ex.Message, LogLevel.Warning);
            }
        }
        
        private void HookAccount(Account a)
        {
            if (a == null)
                return;
        
            lock (stateLock)
            {
                if (hookedAccounts.Contains(a))
                    return;
        
                hookedAccounts.Add(a);
            }
        
            // Subscribe to executions and position changes.
            a.ExecutionUpdate += OnExecutionUpdate;
            a.PositionUpdate += OnPositionUpdate;
        
            if (forwardExisting)
            {
                try
                {
                    // ToList snapshots the collection so NinjaTrader adding executions
                    // concurrently cannot invalidate the enumeration.
                    foreach (Execution exec in a.Executions.ToList())
                        HandleExecution(exec);
                }
                catch (Exception ex)
                {
                    LogNotable("Recap: error backfilling existing executions: " + ex.Message, LogLevel.Warning);
                }
            }
        
            try
            {
                foreach (Position pos in a.Positions.ToList())
                    EnqueuePositionSnapshot(pos);
            }
            catch (Exception ex)
            {
                LogNotable("Recap: error posting startup position reconcile: " + ex.Message, LogLevel.Warning);
            }
        }

        // --------------------------------------------------------------- execution -> record
        private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            try
            {
                if (!running || e == null) return;

                // Only added executions are fills; start-of-day (SOD) replays are skipped
                // unless existing executions are forwarded.
                if (e.Operation != Operation.Add) return;
                if (!forwardExisting && e.IsSod) return;

                HandleExecution(e.Execution);
            }
            catch (Exception ex)
            {
                LogNotable("Recap: error handling execution: " + ex.Message, LogLevel.Warning);
            }
        }

        private void HandleExecution(Execution exec)
        {
            if (exec == null) return;

            string account = (exec.Account != null) ? exec.Account.DisplayName : "";

            if (accountFilter.Length > 0 && !string.Equals(account, accountFilter, StringComparison.Ordinal))
            {
                LogVerbose("Recap: skipping execution (account '" + account + "' != filter '" + accountFilter + "').");
                return;
            }

            // Side: OrderAction.Buy/BuyToCover => "buy"; Sell/SellShort => "sell".
            string side = null;
            Order order = exec.Order;
            if (order != null)
            {
                switch (order.OrderAction)
                {
                    case OrderAction.Buy:
                    case OrderAction.BuyToCover:
                        side = "buy";
                        break;
                    case OrderAction.Sell:
                    case OrderAction.SellShort:
                        side = "sell";
                        break;
                }
            }
            // Fallback when there is no order or its action is not one of the four mapped ones:
            // the execution's market position decides the side. A flat position leaves side null
            // and the execution is skipped.
            if (side == null)
            {
                if (exec.MarketPosition == NinjaTrader.Cbi.MarketPosition.Long) side = "buy";
                else if (exec.MarketPosition == NinjaTrader.Cbi.MarketPosition.Short) side = "sell";
            }
            if (side == null)
            {
                LogVerbose("Recap: skipping execution (could not determine buy/sell side).");
                return;
            }

            // Size / price validity per protocol.
            long size = exec.Quantity;
            if (size < 1)
            {
                LogVerbose("Recap: skipping execution (quantity " + exec.Quantity + " < 1).");
                return;
            }
            // Zero is an accepted fill price; only NaN, infinities and negatives are rejected.
            if (double.IsNaN(exec.Price) || double.IsInfinity(exec.Price) || exec.Price < 0d)
            {
                LogNotable("Recap: skipping execution (price '" + exec.Price + "' is not finite and non-negative).", LogLevel.Warning);
                return;
            }

            string instrument = (exec.Instrument != null) ? exec.Instrument.FullName : "";
            if (normalizeSymbol)
                instrument = Recap.SidecarCore.NormalizeFuturesSymbol(instrument);

            DateTime utc = ToUtc(exec.Time);
            string timestamp = Recap.SidecarCore.FormatRfc3339Utc(utc);

            // The id combines the execution id with account, order id and time ticks, so it stays
            // distinct across accounts.
            string fillId = Recap.SidecarCore.MakeFillId(exec.ExecutionId, account, exec.OrderId, exec.Time.Ticks);

            // The fill id is recorded as seen before the post is queued or delivered; if the
            // enqueue below fails, the same execution is still skipped on redelivery for the rest
            // of the session.
            lock (stateLock)
            {
                if (!seenFillIds.Add(fillId))
                    return;
            }

            var rec = new Recap.FillRecord
            {
                FillId = fillId,
                Instrument = instrument,
                Account = account,
                Side = side,
                Size = size,
                Price = exec.Price,
                Timestamp = timestamp
            };

            var post = new PendingPost
            {
                Path = "/v1/fills",
                Json = Recap.SidecarCore.BuildFillJson(rec),
                Label = "fill " + instrument + " " + side + " " + size + " @ " + Recap.SidecarCore.FormatJsonNumber(rec.Price) +
                              " (ts=" + timestamp + ")"
            };

            LogVerbose("Recap: queuing " + post.Label);

            try
            {
                if (queue != null)
                    queue.Add(post);
            }
            catch (Exception ex)
            {
                LogNotable("Recap: failed to enqueue fill: " + ex.Message, LogLevel.Warning);
            }
        }

        private void OnPositionUpdate(object sender, PositionEventArgs e)
        {
            try
            {
                // A removed position is reported as flat.
                if (!running || e == null || e.Position == null) return;
                // A Remove operation forces the snapshot to net 0 and average 0, whatever quantity
                // the position still reports.
                EnqueuePositionSnapshot(e.Position, e.Operation == NinjaTrader.Cbi.Operation.Remove);
            }
            catch (Exception ex)
            {
                LogNotable("Recap: error handling position update: " + ex.Message, LogLevel.Warning);
            }
        }

        private void EnqueuePositionSnapshot(Position p)
        {
            EnqueuePositionSnapshot(p, false);
        }

        private void EnqueuePositionSnapshot(Position p, bool forceFlat)
        {
            if (p == null) return;
            string account = (p.Account != null) ? p.Account.DisplayName : "";
            if (accountFilter.Length > 0 && !string.Equals(account, accountFilter, StringComparison.Ordinal))
                return;
            string instrument = (p.Instrument != null) ? p.Instrument.FullName : "";
            if (normalizeSymbol)
                instrument = Recap.SidecarCore.NormalizeFuturesSymbol(instrument);
            if (account.Length == 0 || instrument.Length == 0)
            {
                LogVerbose("Recap: skipping position snapshot (missing account or instrument).");
                return;
            }
            // Signed net: Long 3 gives 3, Short 3 gives -3, flat or forced flat gives 0.
            long signed = 0L;
            if (!forceFlat)
            {
                if (p.MarketPosition == NinjaTrader.Cbi.MarketPosition.Long)
                    signed = p.Quantity;
                else if (p.MarketPosition == NinjaTrader.Cbi.MarketPosition.Short)
                    signed = -p.Quantity;
            }
            // A flat snapshot always sends average 0; a non-flat one needs a finite, positive
            // average, so unlike fills a 0 price is rejected here.
            double avgPrice = signed != 0L ? p.AveragePrice : 0d;
            if (signed != 0L && (double.IsNaN(avgPrice) || double.IsInfinity(avgPrice) || avgPrice <= 0d))
            {
                LogNotable("Recap: skipping position snapshot for " + instrument + " (average price '" + avgPrice + "' unusable).", LogLevel.Warning);
                return;
            }

            string posKey = account + "|" + instrument;
            bool unchanged = false;
            lock (stateLock)
            {
                // Snapshots are deduped per account and instrument on the signed net quantity
                // only, so an average-price change with the same net size is never re-posted. The
                // stored value is updated before the enqueue, so a failed enqueue still suppresses
                // the next identical snapshot.
                if (lastQueuedNet.TryGetValue(posKey, out long prevSigned) && prevSigned == signed)
                    unchanged = true;
                else
                    lastQueuedNet[posKey] = signed;
            }
            if (unchanged)
                return;

            string timestamp = Recap.SidecarCore.FormatRfc3339Utc(DateTime.UtcNow);
            var post = new PendingPost
            {
                Path = "/v1/position",
                Json = Recap.SidecarCore.BuildPositionJson(account, instrument, signed, avgPrice, timestamp),
                Label = "position snapshot " + instrument + " net=" + signed + " avg=" + Recap.SidecarCore.FormatJsonNumber(avgPrice) +
                              " (ts=" + timestamp + ")"
            };
            LogVerbose("Recap: queuing " + post.Label);
            try
            {
                if (queue != null)
                    queue.Add(post);
            }
            catch (Exception ex)
            {
                LogNotable("Recap: failed to enqueue position snapshot: " + ex.Message, LogLevel.Warning);
            }
        }

        private DateTime ToUtc(DateTime appTime)
        {
            try
            {
                TimeZoneInfo tz = Globals.GeneralOptions.TimeZoneInfo;
                // Execution times are in the platform's configured time zone, so the kind is
                // cleared to make ConvertTimeToUtc apply that zone instead of the DateTime's own
                // Kind.
                return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(appTime, DateTimeKind.Unspecified), tz);
            }
            catch
            {
                // If the conversion fails, fall back to the DateTime's own kind.
                return (appTime.Kind == DateTimeKind.Utc) ? appTime : appTime.ToUniversalTime();
            }
        }

        // --------------------------------------------------------------- worker thread
        private sealed class PendingPost
        {
            public string Path;
            public string Json;
            public string Label;
        }

        /// <summary>
        /// Single consumer: posts are sent strictly in queue order, and a post under retry blocks
        /// every later one until it is accepted, rejected as invalid or the add-on stops.
        /// </summary>
        private void WorkerLoop()
        {
            while (running)
            {
                PendingPost post;
                try
                {
                    // 500ms poll so NT8 termination can exit promptly even if Stop() isn't reached.
                    if (!queue.TryTake(out post, 500))
                        continue;
                }
                catch (Exception)
                {
                    // TryTake throws once the collection is disposed or in another failure; the
                    // worker then ends for good.
                    return; // queue torn down
                }

                // Retry while running until the post is accepted or rejected as invalid.
                while (running)
                {
                    var outcome = TrySend(post);
                    if (outcome == Recap.SendOutcome.Accepted)
                    {
                        LogVerbose("Recap: accepted  " + post.Label);
                        break;
                    }
                    if (outcome == Recap.SendOutcome.InvalidFill)
                    {
                        LogNotable("Recap: rejected as invalid; skipping  " + post.Label, LogLevel.Warning);
                        break;
                    }
                    if (outcome == Recap.SendOutcome.Unauthorized)
                        LogNotable("Recap: 401 unauthorized (token rejected); re-reading sidecar.json and retrying.", LogLevel.Warning);
                    else
                        LogNotable("Recap: transient error; will retry  " + post.Label, LogLevel.Warning);
                    // Unauthorized and transient outcomes both retry the same post after the
                    // backoff; the next TrySend re-reads sidecar.json, which can pick up a new
                    // token.
                    if (!SleepInterruptible(RetryBackoff))
                        break;
                }
            }
        }

        private Recap.SendOutcome TrySend(PendingPost post)
        {
            string baseUrl, token;
            ResolveEndpoint(out baseUrl, out token);

            // With no token nothing is sent at all; the worker keeps retrying this post every
            // backoff interval while running.
            if (string.IsNullOrEmpty(token))
            {
                // Not discoverable yet (sidecar.json missing/unreadable and no override).
                // Treat as transient so the fill retries (API/sidecar may still be booting).
                LogNotable("Recap: no token (sidecar.json missing and no override). Is Recap running? Not sending yet.", LogLevel.Warning);
                return Recap.SendOutcome.TransientError;
            }

            const string source = "ninjatrader/" + SIDECAR_VERSION;
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + post.Path))
                {
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    req.Headers.TryAddWithoutValidation("X-Recap-Sidecar", source);
                    // UTF8Encoding(false) = UTF-8 without a BOM.
                    var content = new StringContent(post.Json, new UTF8Encoding(false));
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    req.Content = content;

                    using (var resp = Http.SendAsync(req).GetAwaiter().GetResult())
                    {
                        string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // The outcome is taken only from the response body; the HTTP status code
                        // is not consulted here.
                        return Recap.SidecarCore.ClassifyResponse(body);
                    }
                }
            }
            catch (Exception)
            {
                // Connection refused / DNS / timeout => transient (app not running yet, etc.).
                return Recap.SendOutcome.TransientError;
            }
        }

        // Resolve (base_url, token), re-read each attempt so a token change after an app
        // restart is picked up on the next retry.
        private void ResolveEndpoint(out string baseUrl, out string token)
        {
            baseUrl = baseUrlOverride;
            token = tokenOverride;

            // The discovery file is read only when an override is missing; an override always wins
            // over sidecar.json for its own field.
            if (baseUrl.Length == 0 || token.Length == 0)
            {
                string json = ReadDiscoveryFile();
                if (baseUrl.Length == 0)
                {
                    baseUrl = Recap.SidecarCore.ExtractJsonStringField(json, "base_url");
                    // A missing base_url falls back to the local default, whereas a missing token
                    // has no default.
                    if (baseUrl.Length == 0) baseUrl = DefaultBaseUrl;
                }
                if (token.Length == 0)
                    token = Recap.SidecarCore.ExtractJsonStringField(json, "token");
            }
        }

        // --------------------------------------------------------------- config / paths / logging

        // Load the AddOn config. Never throws.
        private void LoadConfig()
        {
            string path = BuildLocalAppDataPath(@"sidecar-ninjatrader.config.json");
            string json = ReadFileSafe(path);
            if (string.IsNullOrEmpty(json))
                return; // defaults
        
            enabled = Recap.SidecarCore.ExtractJsonBoolField(json, "enabled", enabled);
            forwardExisting = Recap.SidecarCore.ExtractJsonBoolField(json, "forward_existing", forwardExisting);
            normalizeSymbol = Recap.SidecarCore.ExtractJsonBoolField(json, "normalize_symbol", normalizeSymbol);
            verbose = Recap.SidecarCore.ExtractJsonBoolField(json, "verbose", verbose);
            // String fields are read without a fallback, so the helper's result for an absent key
            // replaces the empty default.
            baseUrlOverride = Recap.SidecarCore.ExtractJsonStringField(json, "base_url_override");
            tokenOverride = Recap.SidecarCore.ExtractJsonStringField(json, "token_override");
            accountFilter = Recap.SidecarCore.ExtractJsonStringField(json, "account_filter");
        }

        // Contents of %LOCALAPPDATA%\Recap\sidecar.json, or "" on any failure.
        private static string ReadDiscoveryFile()
        {
            return ReadFileSafe(BuildLocalAppDataPath(@"sidecar.json"));
        }

        private static string BuildLocalAppDataPath(string relative)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(appData)) return "";
            // Returns "" when local app data is unavailable, which ReadFileSafe and
            // AppendToLogFile treat as nothing to do.
            return Path.Combine(Path.Combine(appData, "Recap"), relative);
        }

        private static string ReadFileSafe(string path)
        {
            try
            {
                // A missing or unreadable file yields "", the same as an empty one, so callers
                // cannot tell them apart.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                return File.ReadAllText(path);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private void LogNotable(string msg, LogLevel level)
        {
            try { NinjaScript.Log(msg, level); } catch { }
            // The file line is written even when the platform log call fails.
            AppendToLogFile(msg); // independent of NinjaScript.Log's availability in AddOns
        }

        private void LogVerbose(string msg)
        {
            // verbose only gates the platform log; verbose messages always reach the log file once
            // its path is set.
            if (verbose)
            {
                try { NinjaScript.Log(msg, LogLevel.Information); } catch { }
            }
            AppendToLogFile(msg);
        }

        // Append one UTC-timestamped line to %LOCALAPPDATA%\Recap\logs\sidecar-ninjatrader.log.
        private void AppendToLogFile(string msg)
        {
            string path = logFilePath;
            // Before Start sets the path, or when local app data cannot be resolved, file logging
            // is skipped.
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                lock (logLock)
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    string stamp = DateTime.UtcNow.ToString(@"yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                    File.AppendAllText(path, stamp + "  " + msg + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        // Sleep up to `total` in small slices so Stop() isn't delayed by a retry backoff.
        // Returns false if the worker is stopping and should bail out of its retry loop.
        private bool SleepInterruptible(TimeSpan total)
        {
            long remainingMs = (long)total.TotalMilliseconds;
            while (remainingMs > 0)
            {
                if (!running) return false;
                // Sleeps in slices of at most 100 ms: 3000 ms becomes 30 slices, so a stop is
                // noticed within about 100 ms.
                int slice = remainingMs < 100 ? (int)remainingMs : 100;
                Thread.Sleep(slice);
                remainingMs -= slice;
            }
            // Returns running rather than true so a stop during the last slice still ends the
            // retry loop.
            return running;
        }
    }
}

namespace Recap
{
    /// <summary>
    /// One fill as handed to the sidecar fill JSON builder.
    /// </summary>
    public sealed class FillRecord
    {
        public string FillId;
        public string Instrument;
        public string Account;
        public string Side; // "buy" | "sell"
        public long Size;
        public double Price;
        public string Timestamp; // RFC3339 / ISO-8601 with Z suffix
    }
}
