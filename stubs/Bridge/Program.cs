// Plain stand-in for the Bridge service (the real one is a server that commands HQPlayer and Roon, which are not here): HTTPS transport.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LanlaRia.BridgeStandIn;

/// <summary>One accepted TCP connection, as the connection inspector reports it.</summary>
sealed class Conn
{
    public long Id, Rx, Tx;
    public string Remote = "", Reason = "";
    public DateTime OpenedUtc = DateTime.UtcNow;
}

static class Program
{
    const int ApiPort = 43822;

    static int Main()
    {
        try
        {
            var cfg = Bridge.ReadConfig();
            var address = new[] { Bridge.Str(cfg, "ListenAddress"), Bridge.Str(cfg, "AdvertisedAddress"), "127.0.0.1" }
                .Select(a => IPAddress.TryParse(a.Trim(), out var ip) ? ip : null).First(ip => ip is not null);
            var pfx = Path.Combine(Bridge.DataDir, "bridge-server.pfx");
            var cert = new X509Certificate2(File.ReadAllBytes(pfx), "", X509KeyStorageFlags.Exportable);
            if (!cert.HasPrivateKey) throw new InvalidOperationException(pfx + " holds no private key");
            var listener = new TcpListener(address, ApiPort);
            listener.Start();
            Bridge.Start();
            Console.WriteLine($"Bridge stand-in {Bridge.Version} listening on https://{address}:{ApiPort} (data: {Bridge.DataDir})");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, cert)) { IsBackground = true }.Start();
            }
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Bridge stand-in failed: " + error.Message);
            return 1;
        }
    }

    /// <summary>One request per connection (Connection: close); the process ends after answering /api/shutdown.</summary>
    static void Serve(TcpClient client, X509Certificate2 cert)
    {
        var conn = Bridge.Opened(client.Client.RemoteEndPoint?.ToString() ?? "");
        var shutdown = false;
        try
        {
            client.ReceiveTimeout = client.SendTimeout = 15000;
            using var ssl = new SslStream(new CountingStream(client.GetStream(), conn), false);
            ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
            if (ReadRequest(ssl) is not { } request) return;
            var path = request.Target.Split('?')[0];
            var query = request.Target.Substring(path.Length).TrimStart('?');
            conn.Reason = path;
            var (code, type, text) = Bridge.Handle(request.Method, path, query, request.Body, ref shutdown);
            var payload = Encoding.UTF8.GetBytes(text);
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {Phrase(code)}\r\nContent-Type: {type}; charset=utf-8\r\n" +
                $"Content-Length: {payload.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            ssl.Write(head, 0, head.Length);
            ssl.Write(payload, 0, payload.Length);
            ssl.Flush();
            Bridge.Requested(request.Method, path, code);
        }
        catch (Exception error) when (error is IOException or AuthenticationException or SocketException or ObjectDisposedException)
        {
            Console.Error.WriteLine($"connection {conn.Id} from {conn.Remote}: {error.Message}");
        }
        catch (Exception error) { Console.Error.WriteLine($"connection {conn.Id}: {error}"); }
        finally
        {
            client.Close();
            Bridge.Closed(conn);
            if (shutdown) { Console.WriteLine("Shutdown requested through /api/shutdown."); Environment.Exit(0); }
        }
    }

    /// <summary>Request line, headers and a Content-Length body; null when the peer closed early.</summary>
    static (string Method, string Target, string Body)? ReadRequest(Stream stream)
    {
        var data = new MemoryStream();
        var chunk = new byte[8192];
        int headEnd;
        while ((headEnd = IndexOfBlankLine(data.GetBuffer(), (int)data.Length)) < 0)
        {
            var n = data.Length > 65536 ? throw new IOException("request head too large") : stream.Read(chunk, 0, chunk.Length);
            if (n <= 0) return null;
            data.Write(chunk, 0, n);
        }
        var lines = Encoding.ASCII.GetString(data.GetBuffer(), 0, headEnd).Split(["\r\n"], StringSplitOptions.None);
        var start = lines[0].Split(' ');
        if (start.Length < 3) throw new IOException("malformed request line");
        var length = lines.Skip(1).Select(l => l.Split([':'], 2)).Where(h => h.Length == 2 && h[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            .Select(h => int.Parse(h[1].Trim())).FirstOrDefault();
        if (length is < 0 or > 1 << 20) throw new IOException("bad Content-Length");
        var body = new byte[length];
        var have = Math.Min(length, (int)data.Length - headEnd - 4);
        Array.Copy(data.GetBuffer(), headEnd + 4, body, 0, have);
        for (int n; have < length; have += n)
            if ((n = stream.Read(body, have, length - have)) <= 0) throw new IOException("body ended early");
        return (start[0].ToUpperInvariant(), start[1], Encoding.UTF8.GetString(body));
    }

    static int IndexOfBlankLine(byte[] buffer, int length)
    {
        for (var i = 0; i + 3 < length; i++)
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n') return i;
        return -1;
    }

    static string Phrase(int code) => code switch
    {
        200 => "OK", 400 => "Bad Request", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Internal Server Error"
    };
}

/// <summary>Counts a connection's raw bytes for the inspector (async calls reach Read/Write through Stream's defaults).</summary>
sealed class CountingStream(Stream inner, Conn conn) : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => inner.Flush();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override int Read(byte[] buffer, int offset, int count)
    {
        var n = inner.Read(buffer, offset, count);
        Interlocked.Add(ref conn.Rx, n);
        return n;
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        inner.Write(buffer, offset, count);
        Interlocked.Add(ref conn.Tx, count);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
