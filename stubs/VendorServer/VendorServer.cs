/*
 * Stand-in for the vendor's HTTPS server (www.torbeto.example), so the app's Welcome, Help, Updates
 * and licence requests are answered on this machine. It listens on 127.0.0.1 as an HTTP proxy (the
 * app reaches it through HTTPS_PROXY): a CONNECT to a vendor host is answered here, TLS is ended
 * with a certificate from the stand-in's own authority (trusted through SSL_CERT_FILE), and each
 * HTTP/1.1 request inside the tunnel is answered by Site from the data files. CONNECTs to any other
 * host are refused, plain proxy requests get 405. Stop closes the listener and open tunnels.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace MagicLumix.Stubs;

public sealed class VendorServer : IDisposable
{
	public static readonly string[] Hosts = ["www.torbeto.example", "torbeto.example"];
	readonly TcpListener listener;
	readonly Authority authority;
	readonly Site site;
	readonly HashSet<TcpClient> open = [];
	volatile bool stopped;

	public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
	/// <summary>The address to put in HTTPS_PROXY.</summary>
	public Uri Proxy => new($"http://127.0.0.1:{Port}");
	public Action<string>? Log;

	/// <summary>Port 0 takes any free port. The CA certificate is written to caPem.</summary>
	public VendorServer(int port, string caPem, string dataFolder)
	{
		// Listening starts before the CA file is written, so a start script can wait for that file.
		listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		authority = new Authority(caPem);
		site = new Site(dataFolder);
		_ = Accept();
	}

	public static string DefaultData => Path.Combine(AppContext.BaseDirectory, "vendor-data");

	async Task Accept()
	{
		while (!stopped)
		{
			TcpClient client;
			try { client = await listener.AcceptTcpClientAsync(); }
			catch (Exception) when (stopped) { return; }
			lock (open) open.Add(client);
			_ = Serve(client);
		}
	}

	async Task Serve(TcpClient client)
	{
		try
		{
			var net = client.GetStream();
			if (await Head(net) is not [var first, ..]) return;
			var parts = first.Split(' ');
			if (parts is not ["CONNECT", var target, _])
			{
				await Send(net, 405, "text/plain", Encoding.UTF8.GetBytes("The vendor stand-in only tunnels HTTPS (CONNECT)\n"), false);
				return;
			}
			var colon = target.LastIndexOf(':');
			var host = colon < 0 ? target : target[..colon];
			if (!Hosts.Contains(host.ToLowerInvariant()) || colon < 0 || target[(colon + 1)..] != "443")
			{
				Log?.Invoke("refused CONNECT " + target);
				await Send(net, 502, "text/plain", Encoding.UTF8.GetBytes("Not a vendor host: " + target + "\n"), false);
				return;
			}
			await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
			using var tls = new SslStream(net);
			await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
			{
				ServerCertificate = authority.For(host),
				ApplicationProtocols = [SslApplicationProtocol.Http11]
			});
			// One tunnel carries as many requests as the client sends before closing it.
			while (await Head(tls) is [var line, .. var headers])
			{
				var request = line.Split(' ');
				if (request.Length != 3) return;
				var body = await Body(tls, headers);
				(int status, string type, byte[] content) answer;
				// A missing or broken data file is reported as a server error, as the log says.
				try { answer = site.Answer(request[0], request[1], body); }
				catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidOperationException or FormatException or NullReferenceException)
				{ answer = (500, "text/plain", Encoding.UTF8.GetBytes("Stand-in data error: " + e.Message + "\n")); }
				var (status, type, content) = answer;
				Log?.Invoke($"{request[0]} https://{host}{request[1]} -> {status}");
				await Send(tls, status, type, request[0] == "HEAD" ? [] : content, true, content.Length);
			}
		}
		catch (Exception e) when (e is IOException or SocketException or System.Security.Authentication.AuthenticationException or ObjectDisposedException or InvalidDataException or FormatException)
		{
			if (!stopped) Log?.Invoke("connection ended: " + e.Message);
		}
		finally
		{
			lock (open) open.Remove(client);
			client.Dispose();
		}
	}

	static async Task Send(Stream stream, int status, string type, byte[] content, bool keepAlive, int? length = null)
	{
		var head = $"HTTP/1.1 {status} {Reason(status)}\r\nContent-Type: {type}\r\nContent-Length: {length ?? content.Length}\r\nCache-Control: no-store\r\nConnection: {(keepAlive ? "keep-alive" : "close")}\r\n\r\n";
		await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
		await stream.WriteAsync(content);
		await stream.FlushAsync();
	}

	static string Reason(int status) => status switch { 200 => "OK", 403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", 400 => "Bad Request", 500 => "Internal Server Error", 502 => "Bad Gateway", _ => "Status" };

	/// <summary>Reads the request line and headers up to the blank line; null when the peer closed
	/// before sending one.</summary>
	static async Task<List<string>?> Head(Stream stream)
	{
		var lines = new List<string>();
		while (await Line(stream) is { } line)
		{
			if (line.Length == 0) { if (lines.Count == 0) continue; return lines; }
			if (lines.Count > 100) throw new InvalidDataException("Too many header lines");
			lines.Add(line);
		}
		return null;
	}

	static async Task<string?> Line(Stream stream)
	{
		var bytes = new List<byte>();
		var one = new byte[1];
		while (true)
		{
			if (await stream.ReadAsync(one) == 0) return bytes.Count == 0 ? null : throw new InvalidDataException("Cut-off line");
			if (one[0] == '\n') return Encoding.ASCII.GetString([.. bytes]).TrimEnd('\r');
			if (bytes.Count > 8192) throw new InvalidDataException("Line too long");
			bytes.Add(one[0]);
		}
	}

	/// <summary>Reads a Content-Length or chunked request body.</summary>
	static async Task<byte[]> Body(Stream stream, List<string> headers)
	{
		string? Header(string name) => headers.Where(h => h.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)).Select(h => h[(name.Length + 1)..].Trim()).FirstOrDefault();
		var body = new MemoryStream();
		if (Header("Transfer-Encoding") is { } te && te.Contains("chunked", StringComparison.OrdinalIgnoreCase))
		{
			while (true)
			{
				var size = Convert.ToInt32((await Line(stream) ?? "0").Split(';')[0].Trim(), 16);
				if (size == 0) { while (await Line(stream) is { Length: > 0 }) { } break; }
				await Copy(stream, body, size);
				await Line(stream);
			}
		}
		else if (int.TryParse(Header("Content-Length"), out var length)) await Copy(stream, body, length);
		return body.ToArray();
	}

	static async Task Copy(Stream from, MemoryStream to, int count)
	{
		if (count < 0 || to.Length + count > 1 << 20) throw new InvalidDataException("Request body too large");
		var buffer = new byte[count];
		await from.ReadExactlyAsync(buffer);
		to.Write(buffer);
	}

	public void Dispose()
	{
		stopped = true;
		listener.Stop();
		lock (open) { foreach (var c in open) c.Dispose(); open.Clear(); }
	}
}
