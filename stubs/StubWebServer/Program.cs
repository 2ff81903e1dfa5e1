// Stand-in web server (not the real update, OEM or IP query servers): serves the files of a folder on
// 127.0.0.1. A plain request "GET /a/b" is served from FOLDER/a/b; a request sent through a proxy
// ("GET http://host/a/b") from FOLDER/host/a/b. Repeated slashes are taken as one; what is missing is a 404.
// The IP query path /api/client/getip answers the caller's own address, as seen on the connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace StubWebServer;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: StubWebServer.exe PORT FOLDER");
            return 2;
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening http://127.0.0.1:{port}/ serving {Path.GetFullPath(args[1])}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client, args[1]));
        }
    }

    private static void Serve(TcpClient client, string folder)
    {
        using (client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var requestLine = reader.ReadLine() ?? "";
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }

            var parts = requestLine.Split(' ');
            var target = parts.Length > 1 ? parts[1] : "/";
            var path = target.Split('?')[0];
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http"))
            {
                path = "/" + uri.Host + uri.AbsolutePath;
            }

            path = Regex.Replace(Uri.UnescapeDataString(path), "/+", "/");
            var file = Path.Combine(folder, path.TrimStart('/'));
            var isIpQuery = path.EndsWith("/api/client/getip");
            var found = isIpQuery || File.Exists(file);
            var body = isIpQuery ? Encoding.UTF8.GetBytes(((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString())
                : found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("not found");
            Console.WriteLine($"{(found ? 200 : 404)} {target}");
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}
