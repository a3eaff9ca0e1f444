// Plain stand-in for the activation server, a licence server that is not to be had here: it
// refuses every key. On 127.0.0.1 it works as an HTTP proxy for activation.local.example:446
// alone, serves TLS there with a self-signed certificate that it writes as PEM, checks the Key
// and Authorization headers of each POST, and prints a line per request.
// Usage: ActivationServer <port> <certificate.pem> <api public key> <api secret key>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Codeplex.Data;
using ObsaDex.CloudServices.SecureApi;

namespace ActivationServer
{
    public static class Program
    {
        private const string Host = "activation.local.example";
        private static X509Certificate2 _certificate;
        private static string _apiPublicKey;
        private static string _apiSecretKey;

        public static void Main(string[] args)
        {
            _apiPublicKey = args[2];
            _apiSecretKey = args[3];
            _certificate = CreateCertificate(args[1]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static X509Certificate2 CreateCertificate(string pemPath)
        {
            var request = new CertificateRequest("CN=" + Host, ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(Host);
            request.CertificateExtensions.Add(names.Build());
            var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(pemPath, certificate.ExportCertificatePem());
            return certificate;
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var connect = ReadHead(stream)[0];
                    if (!connect.StartsWith("CONNECT " + Host + ":446 "))
                    {
                        Console.WriteLine(connect + " -> 403 Forbidden");
                        Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                    using (var tls = new SslStream(stream))
                    {
                        tls.AuthenticateAsServer(_certificate);
                        var head = ReadHead(tls);
                        var body = new byte[int.Parse(Header(head, "Content-Length") ?? "0")];
                        tls.ReadExactly(body);
                        var requestLine = head[0].Split(' ');
                        var (status, answer) = Answer(head, requestLine[0], requestLine[1], Encoding.UTF8.GetString(body));
                        Console.WriteLine(Header(head, "Host") + " " + requestLine[1] + " -> " + status + " " + answer);
                        Write(tls, "HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n" + answer);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection failed: " + e.Message);
            }
        }

        /// <summary>
        /// A POST must carry the public key and the signature that SecuredJsonRequest makes over
        /// the path and the body's top-level fields; else 401.
        /// </summary>
        private static (string, string) Answer(string[] head, string method, string path, string body)
        {
            var fields = ((IEnumerable<KeyValuePair<string, object>>)DynamicJson.Parse(body)).ToList();
            var queryString = string.Join("&", fields.Select(field => field.Key + "=" + field.Value));
            if (Header(head, "Key") != _apiPublicKey
                || Header(head, "Authorization") != SecureCallSignature.GetCallSignature(_apiPublicKey, _apiSecretKey, "POST", path, queryString))
            {
                return ("401 Unauthorized", string.Empty);
            }
            switch (method + " " + path)
            {
                case "POST /v/1/activation/validatekey":
                    return ("200 OK", "{\"ValidationResult\":1}");
                case "POST /v/1/activation/FirstRunWithKey":
                case "POST /v/1/activation/FirstRunWithoutKey":
                    var carried = new[] { "UniqueIdentifier", "ProductName", "ProductVersion" }
                        .All(name => fields.Any(field => field.Key == name && !string.IsNullOrWhiteSpace(field.Value as string)));
                    return ("200 OK", carried ? "{\"Success\":true}" : "{\"Success\":false}");
                default:
                    return ("404 Not Found", string.Empty);
            }
        }

        /// <summary>
        /// The request line and headers, read a byte at a time so that nothing after them is taken.
        /// </summary>
        private static string[] ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                var next = stream.ReadByte();
                if (next == -1)
                {
                    throw new EndOfStreamException("The connection closed before the end of the headers.");
                }
                head.Append((char)next);
            }
            return head.ToString().Split("\r\n");
        }

        private static string Header(string[] head, string name)
        {
            var line = head.FirstOrDefault(header => header.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase));
            return line?.Substring(name.Length + 1).Trim();
        }

        private static void Write(Stream stream, string text)
        {
            stream.Write(Encoding.ASCII.GetBytes(text));
        }
    }
}
