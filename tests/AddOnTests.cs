using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;
using RecapApp;
using Xunit;

// The add-on, the platform's accounts and XDG_DATA_HOME are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AddOnTests
{
    // ---- host: plays NinjaTrader's part against a stand-in Recap endpoint on a free port
    private sealed class Host : IDisposable
    {
        /// <summary>
        /// A separate temporary folder for each Host serves as the data root: the config file is
        /// written under it, the log is read from it, and the endpoint's sidecar.json lands in it.
        /// </summary>
        public readonly string Data = Directory.CreateTempSubdirectory().FullName;
        public readonly SidecarEndpoint Endpoint;
        public readonly RecapSidecar AddOn = new RecapSidecar();

        public Host(string config = null, bool endpoint = true)
        {
            // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so
            // SidecarEndpoint.Start writes sidecar.json under Data, where the add-on of this test
            // finds it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Directory.CreateDirectory(Path.Combine(Data, "Recap"));
            if (config != null)
                File.WriteAllText(Path.Combine(Data, "Recap", "sidecar-ninjatrader.config.json"), config);
            // Without this, accounts connected by an earlier test would still be in All when the
            // new add-on starts.
            lock (Account.All)
                Account.All.Clear();
            // Binding port 0 lets the system choose a free loopback port. The probe is stopped
            // before the endpoint's listener binds that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Endpoint = new SidecarEndpoint(((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            // With endpoint false, no listener runs and no sidecar.json exists until a test calls
            // Endpoint.Start itself.
            if (endpoint)
                Endpoint.Start();
        }

        /// <summary>
        /// Moves the add-on through SetDefaults, Configure and Active, the same order
        /// example/Program.cs uses on start.
        /// </summary>
        public void Start()
        {
            AddOn.SetState(State.SetDefaults);
            AddOn.SetState(State.Configure);
            AddOn.SetState(State.Active);
        }

        public Account Connect(string name)
        {
            var account = new Account(name);
            Account.Connect(account);
            return account;
        }

        public string Log()
        {
            string path = Path.Combine(Data, "Recap", @"logs\sidecar-ninjatrader.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public int Count(string text)
        {
            // Counts occurrences by splitting on the text. For example, a log that holds the text
            // twice splits into three pieces, giving 2.
            return Log().Split(text).Length - 1;
        }

        public string[] Posted(string kind)
        {
            // Each accepted line begins with its post kind and a space, "fill " or "position ", so
            // the prefix separates the two kinds.
            return Endpoint.Accepted.Where(l => l.StartsWith(kind + " ")).ToArray();
        }

        public void Dispose()
        {
            AddOn.SetState(State.Terminated);
            Endpoint.Dispose();
        }
    }

    /// <summary>
    /// Polls every 50 ms for up to ten seconds and then asserts once more, so a condition that is
    /// never met fails the test instead of hanging it.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(10))
            Thread.Sleep(50);
        Assert.True(done());
    }

    /// <summary>
    /// Taken once for the whole class, so every fill that uses Now in any test carries the same
    /// time.
    /// </summary>
    private static readonly DateTime Now = DateTime.Now;

    // ---- jobs

    [Fact]
    public void LoadsOnceAndPostsALiveFill()
    {
        // The platform's options are process-wide, so the machine's zone is saved here and
        // restored in finally. With a fixed UTC-5 zone, a fill at 09:30 platform time must be
        // posted as 14:30:00.000Z.
        TimeZoneInfo machineZone = Globals.GeneralOptions.TimeZoneInfo;
        Globals.GeneralOptions.TimeZoneInfo = TimeZoneInfo.CreateCustomTimeZone("UTC-5", TimeSpan.FromHours(-5), "UTC-5", "UTC-5");
        try
        {
            using (var host = new Host())
            {
                host.Start();
                Assert.Equal("Recap Sidecar", host.AddOn.Name);
                Assert.Equal(1, host.Count("Recap: initialized. forward-existing=No; account-filter=(all); endpoint=" + host.Endpoint.BaseUrl));
                // The fill is expected to be posted as ESH5: month 03 takes the third month code,
                // H, and year 25 keeps only its last digit, 5.
                host.Connect("Sim101").Fill("ES 03-25", OrderAction.Buy, 2, 4500.25, new DateTime(2026, 12, 11, 9, 30, 0));
                WaitFor(() => host.Posted("fill").Length == 1);
                Assert.StartsWith("fill account=Sim101 instrument=ESH5 side=buy size=2 price=4500.25 timestamp=2026-12-11T14:30:00.000Z fill_id=",
                    host.Posted("fill")[0]);
                Assert.EndsWith(" sidecar=ninjatrader/1.2.1", host.Posted("fill")[0]);
            }
        }
        finally
        {
            Globals.GeneralOptions.TimeZoneInfo = machineZone;
        }
    }

    /// <summary>
    /// A zero-quantity buy and a sell priced at -1 are expected to give no fill post and no
    /// rejected line, so only the 4501 short sale is posted. The stub raises no position update for
    /// the zero-quantity buy, because with no position the net stays 0 and Fill returns early.
    /// </summary>
    [Fact]
    public void SkipsEmptyAndBadlyPricedFills()
    {
        using (var host = new Host())
        {
            host.Start();
            Account account = host.Connect("Sim101");
            account.Fill("ES 03-25", OrderAction.Buy, 0, 4500, Now);
            account.Fill("ES 03-25", OrderAction.Sell, 1, -1, Now);
            account.Fill("ES 03-25", OrderAction.SellShort, 1, 4501, Now);
            WaitFor(() => host.Posted("fill").Length == 1 && host.Posted("position").Length == 1);
            Assert.Contains("side=sell size=1 price=4501 ", host.Posted("fill")[0]);
            Assert.Equal(0, host.Count("rejected"));
        }
    }

    /// <summary>
    /// The buy of 2 at 4500 happens before Start, so the first position post is net 2. The stub
    /// then averages (4500*2 + 4503*1)/3 = 4501 for net 3. The zero-quantity buy changes neither
    /// net nor average and must give no post. Selling 3 brings the net to 0, and that flat post is
    /// expected with avg_price 0, although the stub's Position keeps 4501. Only the 4503 and 4505
    /// fills are posted as fills.
    /// </summary>
    [Fact]
    public void PostsPositionsAtStartOnChangeAndWhenFlat()
    {
        using (var host = new Host())
        {
            Account account = host.Connect("Sim101");
            account.Fill("ES 03-25", OrderAction.Buy, 2, 4500, Now);
            host.Start();
            account.Fill("ES 03-25", OrderAction.Buy, 1, 4503, Now);
            account.Fill("ES 03-25", OrderAction.Buy, 0, 4510, Now);
            account.Fill("ES 03-25", OrderAction.Sell, 3, 4505, Now);
            WaitFor(() => host.Posted("position").Length == 3 && host.Posted("fill").Length == 2);
            // Each line reads "position account=.. instrument=.. net=.. avg_price=..", so words 3
            // and 4 are net and avg_price.
            string[] nets = host.Posted("position").Select(l => l.Split(' ')[3] + " " + l.Split(' ')[4]).ToArray();
            Assert.Equal(new[] { "net=2 avg_price=4500", "net=3 avg_price=4501", "net=0 avg_price=0" }, nets);
        }
    }

    [Fact]
    public void DisabledConfigPostsNothing()
    {
        // The config holds only enabled false. After a fill, the test expects the disabled line
        // once and no line containing queuing.
        using (var host = new Host("{\"enabled\": false}"))
        {
            host.Start();
            host.Connect("Sim101").Fill("ES 03-25", OrderAction.Buy, 1, 4500, Now);
            Assert.Equal(1, host.Count("Recap: disabled via config"));
            Assert.Equal(0, host.Count("queuing"));
        }
    }

    /// <summary>
    /// Two fill posts are expected: the Sim101 ES fill made before Start, which is sent because of
    /// forward_existing, and the CL fill made after Start. The Other account's fill must never
    /// appear.
    /// </summary>
    [Fact]
    public void ConfigFiltersAccountsAndForwardsExistingExecutions()
    {
        using (var host = new Host("{\"forward_existing\": true, \"account_filter\": \"Sim101\"}"))
        {
            Account sim = host.Connect("Sim101");
            sim.Fill("ES 03-25", OrderAction.Buy, 1, 4500, Now);
            host.Connect("Other").Fill("NQ 03-25", OrderAction.Buy, 1, 18000, Now);
            host.Start();
            sim.Fill("CL 01-26", OrderAction.Buy, 1, 70, Now);
            WaitFor(() => host.Posted("fill").Length == 2 && host.Posted("position").Length == 2);
            Assert.Contains("instrument=ESH5", host.Posted("fill")[0]);
            Assert.DoesNotContain(host.Endpoint.Accepted, l => l.Contains("account=Other"));
        }
    }

    [Fact]
    public void DeliversOnceTheAppIsUpAndSkipsInvalidPosts()
    {
        // No endpoint runs at first, so no sidecar.json exists and a no-token line is expected.
        // After Endpoint.Start, the fill with an empty instrument gets 400 invalid_fill, because
        // the endpoint treats an empty string as missing. That fill must be logged as rejected
        // once, while the first ES fill and then the NQ fill arrive.
        using (var host = new Host(endpoint: false))
        {
            host.Start();
            Account account = host.Connect("Sim101");
            account.Fill("ES 03-25", OrderAction.Buy, 1, 4500, Now);
            WaitFor(() => host.Count("Recap: no token") > 0);
            host.Endpoint.Start();
            account.Fill("", OrderAction.Buy, 1, 4500, Now);
            account.Fill("NQ 03-25", OrderAction.Buy, 1, 18000, Now);
            WaitFor(() => host.Posted("fill").Length == 2 && host.Posted("position").Length == 2);
            Assert.Contains("instrument=NQH5", host.Posted("fill")[1]);
            Assert.Equal(1, host.Count("Recap: rejected as invalid; skipping  fill  buy"));
        }
    }

    [Fact]
    public void RetriesARejectedTokenWithoutDelivering()
    {
        // The token override makes every post fail with 401. At least two unauthorized lines show
        // the post is retried, and the endpoint never accepts anything.
        using (var host = new Host("{\"token_override\": \"wrong\"}"))
        {
            host.Start();
            // A zero price is a valid fill but no usable position average: the fill is the only post.
            host.Connect("Sim101").Fill("ES 03-25", OrderAction.Buy, 1, 0, Now);
            WaitFor(() => host.Count("Recap: 401 unauthorized") >= 2);
            Assert.Empty(host.Endpoint.Accepted);
        }
    }

    [Fact]
    public void ShutdownWarnsOfUnsentPostsAndStopsForwarding()
    {
        // Two fills are made while no endpoint runs, and terminating is expected to report 3
        // unsent. A further fill after termination, with the endpoint up by then, must never reach
        // it.
        using (var host = new Host(endpoint: false))
        {
            host.Start();
            Account account = host.Connect("Sim101");
            account.Fill("ES 03-25", OrderAction.Buy, 1, 4500, Now);
            account.Fill("ES 03-25", OrderAction.Buy, 1, 4500, Now);
            WaitFor(() => host.Count("Recap: no token") > 0);
            // Terminated here directly. The Host's Dispose sets Terminated again when the using
            // block ends.
            host.AddOn.SetState(State.Terminated);
            Assert.Equal(1, host.Count("Recap: shutdown with 3 unsent fill(s)"));
            host.Endpoint.Start();
            account.Fill("ES 03-25", OrderAction.Buy, 1, 4500, Now);
            Thread.Sleep(3500); // one retry backoff: a worker still running would deliver by then
            Assert.Empty(host.Endpoint.Accepted);
            Assert.Equal(4, host.Count("queuing"));
        }
    }
}
