// =============================================================================
// Stand-in for the Recap app's local sidecar endpoint (the real app can't be had here)
// =============================================================================
// Listens on 127.0.0.1, writes <LocalApplicationData>/Recap/sidecar.json with a fresh token,
// and answers POST /v1/fills and POST /v1/position in the wire format of the add-on,
// printing one line for each accepted post.

using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace RecapApp
{
    public sealed class SidecarEndpoint : IDisposable
    {
        private const string Unauthorized = "{\"ok\":false,\"error\":\"unauthorized\"}";
        private const string InvalidFill = "{\"ok\":false,\"error\":\"invalid_fill\"}";

        private readonly HttpListener listener = new HttpListener();

        public SidecarEndpoint(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }
        public string Token { get; } = Guid.NewGuid().ToString("N");
        public string DiscoveryFile { get; private set; }

        // The printed line of every accepted post, in arrival order.
        public ConcurrentQueue<string> Accepted { get; } = new ConcurrentQueue<string>();

        public void Start()
        {
            listener.Start();
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "Recap");
            Directory.CreateDirectory(dir);
            DiscoveryFile = Path.Combine(dir, "sidecar.json");
            File.WriteAllText(DiscoveryFile, JsonSerializer.Serialize(new { base_url = BaseUrl, token = Token }));
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // listener closed
                }
                (int status, string body) = Answer(ctx.Request);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        }

        private (int, string) Answer(HttpListenerRequest req)
        {
            string path = req.HttpMethod == "POST" ? req.Url.AbsolutePath : "";
            string kind = path == "/v1/fills" ? "fill" : (path == "/v1/position" ? "position" : null);
            if (kind == null)
                return (404, "{\"ok\":false,\"error\":\"not_found\"}");
            if (req.Headers["Authorization"] != "Bearer " + Token)
                return (401, Unauthorized);
            string line = Describe(kind, new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd());
            if (line == null)
                return (400, InvalidFill);
            line += " sidecar=" + req.Headers["X-Recap-Sidecar"];
            Console.WriteLine(line);
            Accepted.Enqueue(line);
            return (200, "{\"ok\":true}");
        }

        // The line that names an accepted post, or null when the body is not the wire format's object.
        private static string Describe(string kind, string body)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(body);
                JsonElement o = doc.RootElement;
                string account = Text(o, "account"), instrument = Text(o, "instrument"), timestamp = Text(o, "timestamp");
                if (account == null || instrument == null || timestamp == null)
                    return null;
                string head = kind + " account=" + account + " instrument=" + instrument;
                if (kind == "position")
                {
                    long net = o.GetProperty("net").GetInt64();
                    double avg = o.GetProperty("avg_price").GetDouble();
                    return avg < 0 ? null : head + " net=" + net + " avg_price=" + Number(avg) + " timestamp=" + timestamp;
                }
                string fillId = Text(o, "fill_id"), side = Text(o, "side");
                long size = o.GetProperty("size").GetInt64();
                double price = o.GetProperty("price").GetDouble();
                if (fillId == null || (side != "buy" && side != "sell") || size < 1 || price < 0)
                    return null;
                return head + " side=" + side + " size=" + size + " price=" + Number(price) + " timestamp=" + timestamp +
                       " fill_id=" + fillId;
            }
            catch (Exception)
            {
                return null; // not JSON, not an object, or a member missing or of the wrong kind
            }
        }

        private static string Text(JsonElement o, string name)
        {
            return o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String && v.GetString().Length > 0
                ? v.GetString()
                : null;
        }

        private static string Number(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
