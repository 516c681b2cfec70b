/*
 * Provides what the tests talk to. Gateway runs StandIn on a loopback port and renders the JSON
 * config that the services are built from. TestListener is a bare HttpListener that plays back a
 * fixed list of replies in order and records each request's path and body. Both pick their port
 * with FreePort and must be disposed to release it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GatewayStandIn;

namespace ALVOVIA.FreedomPay.Tests
{
    /// <summary>
    /// The gateway stand-in, started in-process on a free loopback port, and a config that points
    /// every service at it.
    /// </summary>
    public sealed class Gateway : IDisposable
    {
        private readonly StandIn _standIn;

        public Gateway()
        {
            // Port is chosen first because StandIn's prefix is built from it, and Start runs
            // before the constructor returns, so tests can call the gateway at once.
            Port = FreePort();
            _standIn = new StandIn($"http://127.0.0.1:{Port}/");
            _standIn.Start();
        }

        public int Port { get; }
        public string Address => $"127.0.0.1:{Port}";
        public string BaseUrl => $"http://127.0.0.1:{Port}";

        public string Config(string hpcStoreId = "") => ConfigFor(BaseUrl, hpcStoreId);

        /// <summary>
        /// Doubled braces and quotes are escapes in this verbatim interpolated string. An empty
        /// hpcStoreId leaves both the HPC StoreId and TerminalId empty, while any other value is
        /// paired with terminal 2600000009. All URLs derive from baseUrl, so passing a
        /// TestListener's URL redirects every service to it.
        /// </summary>
        public static string ConfigFor(string baseUrl, string hpcStoreId = "") =>
            $@"{{""StoreId"":""1500000001"",""TerminalId"":""2500000001"",""ESKey"":""ES1"",
                ""HPC"":{{""StoreId"":""{hpcStoreId}"",""TerminalId"":""{(hpcStoreId == "" ? "" : "2600000009")}""}},""FCC"":{{""StoreId"":"""",""TerminalId"":""""}},
                ""FreewayUrl"":""{baseUrl}/Freeway/Service.asmx"",""HPCUrl"":""{baseUrl}"",
                ""HPPUrl"":""{baseUrl}/CheckoutService/CheckoutService.svc""}}";

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port, and the listener is stopped at once so the
            // caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => _standIn.Dispose();
    }

    /// <summary>
    /// A listener of the tests' own for the replies the stand-in has no reason to give: call n
    /// gets the n-th reply (the last one repeats); a status of 0 gives no reply at all.
    /// </summary>
    public sealed class TestListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// Reply i answers request i, and once the list runs out the last entry repeats.
        /// </summary>
        private readonly (int Status, string Body)[] _replies;

        public TestListener(params (int Status, string Body)[] replies)
        {
            _replies = replies;
            Port = Gateway.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            // The accept loop runs in the background; the constructor returns as soon as the
            // listener has started.
            Task.Run(ListenAsync);
        }

        public int Port { get; }
        public string BaseUrl => $"http://127.0.0.1:{Port}";
        public List<(string Path, string Body)> Requests { get; } = new List<(string, string)>();

        private async Task ListenAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                (int Status, string Body) reply;
                // The lock keeps reading the count and adding the request together, so two
                // concurrent requests cannot get the same reply. Example: with two replies, the
                // third request reads index min(2, 1) = 1.
                lock (Requests)
                {
                    reply = _replies[Math.Min(Requests.Count, _replies.Length - 1)];
                    Requests.Add((context.Request.Url.AbsolutePath, body));
                }
                // Each reply is written on its own task, so a held request does not stop the loop
                // from accepting the next one.
                _ = Task.Run(async () =>
                {
                    // Status 0 holds the request open with no reply until Dispose cancels the
                    // token, so the caller's side times out.
                    if (reply.Status == 0)
                    {
                        try { await Task.Delay(Timeout.Infinite, _stop.Token); } catch (OperationCanceledException) { }
                        return;
                    }
                    context.Response.StatusCode = reply.Status;
                    // A null body is sent as an empty one.
                    var bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                });
            }
        }

        public void Dispose()
        {
            // Cancelling first releases held requests; Close then makes the pending
            // GetContextAsync throw so the loop returns.
            _stop.Cancel();
            _listener.Close();
        }
    }
}
