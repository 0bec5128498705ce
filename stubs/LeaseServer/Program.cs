// Stand-in for the lease server www.lease-check.example and its mirror www.lease-check-mirror.example,
// which these machines cannot reach. It is an HTTP proxy on 127.0.0.1 that takes CONNECT to either host,
// speaks TLS as that host with a self-signed certificate made at start, and ALWAYS REFUSES: every lease
// it answers ended twelve months before the current month.
// Usage: LeaseServer [port, 8787 by default; 0 for any free one] [--primary-down]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

const string Primary = "www.lease-check.example";
const string Mirror = "www.lease-check-mirror.example";
bool primaryDown = args.Contains("--primary-down");
int port = args.Length > 0 && args[0] != "--primary-down" ? int.Parse(args[0]) : 8787;

var names = new SubjectAlternativeNameBuilder();
names.AddDnsName(Primary);
names.AddDnsName(Mirror);
using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=" + Primary, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
File.WriteAllText("lease-server.pem", cert.ExportCertificatePem());

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("lease server stand-in listening on http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using (client)
    using (var net = client.GetStream())
    {
        string[] connect = ReadHead(net)[0].Split(' ');
        string host = connect.Length > 1 ? connect[1] : "";
        if (connect[0] != "CONNECT" || (host != Primary + ":443" && host != Mirror + ":443"))
        {
            await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"));
            return;
        }
        await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
        using var tls = new SslStream(net);
        await tls.AuthenticateAsServerAsync(cert);
        string[] get = ReadHead(tls)[0].Split(' ');
        string path = get.Length > 1 ? get[1] : "";
        string status = "200 OK", body;
        if (get[0] != "GET" || !path.StartsWith("/lic_exp/") || !path.EndsWith(".htm"))
        {
            status = "404 Not Found";
            body = "not found";
        }
        else if (primaryDown && host.StartsWith(Primary))
            body = "<html><body>Service unavailable</body></html>";
        else
        {
            DateTime ended = DateTime.Today.AddMonths(-12);
            body = (ended.Year % 100).ToString("D2") + (ended.Month + 20);
        }
        Console.WriteLine("GET " + host + path + " -> " + body);
        await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body));
    }
}

// Reads a request's head, up to the empty line, one byte at a time so nothing after it is taken.
static string[] ReadHead(Stream s)
{
    var head = new StringBuilder();
    int b;
    while (!head.ToString().EndsWith("\r\n\r\n") && (b = s.ReadByte()) >= 0)
        head.Append((char)b);
    return head.ToString().Split("\r\n");
}
