// Stand-in for the account and licensing server (a licence, sign-in and billing server, so it
// is not rebuilt). It always refuses: a GET gets 200, any other request gets
// <result>ERROR:no such user</result>, and a SOAP call gets that text as its <Op>Result. It holds
// no key and signs nothing. The library reaches it through http_proxy=http://127.0.0.1:PORT.
// Usage: mono LicenseServer.exe PORT
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LicenseServer
{
    public static class Program
    {
        private const string Refusal = "ERROR:no such user";

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    string requestLine = ReadLine(stream);
                    string soapAction = null;
                    int length = 0;
                    string line;
                    while ((line = ReadLine(stream)) != string.Empty)
                    {
                        int colon = line.IndexOf(':');
                        string name = colon < 0 ? line : line.Substring(0, colon).Trim().ToLowerInvariant();
                        string value = colon < 0 ? string.Empty : line.Substring(colon + 1).Trim();
                        if (name == "content-length") length = int.Parse(value);
                        if (name == "soapaction") soapAction = value.Trim('"');
                        if (name == "expect") Send(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    }
                    // Only a Content-Length body is skipped. A chunked request body is left
                    // unread, whereas a full HTTP/1.1 server would decode it.
                    for (int read = 0; read < length; read++)
                    {
                        if (stream.ReadByte() < 0) break;
                    }
                    Console.WriteLine(requestLine + (soapAction == null ? string.Empty : " SOAPAction " + soapAction));

                    string body;
                    string type = "text/xml; charset=utf-8";
                    if (requestLine.StartsWith("GET "))
                    {
                        body = "OK";
                        type = "text/plain";
                    }
                    else if (soapAction != null)
                    {
                        string operation = soapAction.Substring(soapAction.LastIndexOf('/') + 1);
                        body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                            + "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
                            + "<" + operation + "Response xmlns=\"http://tempuri.org/\">"
                            + "<" + operation + "Result>" + Refusal + "</" + operation + "Result>"
                            + "</" + operation + "Response></s:Body></s:Envelope>";
                    }
                    else
                    {
                        body = "<result>" + Refusal + "</result>";
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    // Every response closes the connection after one request, whereas HTTP/1.1
                    // servers normally keep connections open for more requests.
                    Send(stream, "HTTP/1.1 200 OK\r\nContent-Type: " + type + "\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("request failed: " + ex.Message);
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') line.Append((char)b);
            }
            if (b < 0 && line.Length == 0) throw new EndOfStreamException();
            return line.ToString();
        }

        private static void Send(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
