// Stand-in helpers: a loopback listener and a minimal HTTP/1.1 server over any stream, shared by
// the CRL, sign-in and Exchange stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns
{
    public record HttpRequest(string Method, string Path, Dictionary<string, string> Headers, string Body);

    public record HttpResponse(int Status, string ContentType, byte[] Body)
    {
        public HttpResponse(int status, string contentType, string body) : this(status, contentType, Encoding.UTF8.GetBytes(body)) { }
    }

    public static class Net
    {
        /// <summary>
        /// Listens on 127.0.0.1 and hands each connection to its own task; returns the port.
        /// </summary>
        public static int Listen(int port, Action<Stream> handle)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Task.Run(() =>
                    {
                        using (client)
                        {
                            try { handle(client.GetStream()); }
                            catch (IOException) { }
                            catch (Exception e) { Console.Error.WriteLine($"stand-in: {e.Message}"); }
                        }
                    });
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// One line without its CRLF, each byte one Latin-1 char so the bytes stay exact; null at
        /// the end of the stream.
        /// </summary>
        public static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0) return line.Length == 0 ? null : line.ToString();
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }

        public static void Write(Stream stream, string text)
        {
            var bytes = Encoding.Latin1.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Answers HTTP requests on a connection until the peer closes it.
        /// </summary>
        public static void ServeHttp(Stream stream, Func<HttpRequest, HttpResponse> answer)
        {
            string requestLine;
            while ((requestLine = ReadLine(stream)) != null)
            {
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
                    headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();

                // Only a body with a length is read: a read of zero bytes would wait for the peer.
                var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
                if (body.Length > 0) stream.ReadExactly(body);

                var parts = requestLine.Split(' ');
                var response = answer(new HttpRequest(parts[0], parts[1], headers, Encoding.UTF8.GetString(body)));
                Write(stream, $"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\nContent-Type: {response.ContentType}\r\nContent-Length: {response.Body.Length}\r\n\r\n");
                stream.Write(response.Body);
                stream.Flush();
            }
        }
    }
}
