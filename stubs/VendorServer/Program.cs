/*
 * Stand-in for the vendor's HTTPS server: starts VendorServer and keeps it running until Ctrl+C.
 *   dotnet run --project stubs/VendorServer -- [--port 8443] [--ca /tmp/vendor-ca.pem] [--data DIR]
 * Start the app with HTTPS_PROXY=http://127.0.0.1:<port> and SSL_CERT_FILE=<ca> (run-app.sh does).
 */
using MagicLumix.Stubs;

string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var port = int.Parse(Option("--port", "8443"));
var ca = Path.GetFullPath(Option("--ca", Path.Combine(Path.GetTempPath(), "vendor-ca.pem")));
var data = Path.GetFullPath(Option("--data", VendorServer.DefaultData));
using var server = new VendorServer(port, ca, data) { Log = Console.WriteLine };
Console.WriteLine($"Vendor stand-in: proxy {server.Proxy}, CA certificate {ca}, data {data}");
Console.WriteLine($"Start the app with: HTTPS_PROXY={server.Proxy} SSL_CERT_FILE={ca}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
