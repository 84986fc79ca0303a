#pragma warning disable SYSLIB0014
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ShredderComInterop.Properties;
using ShredderComInterop.Wiper;
using Xunit;

namespace ShredderComInterop.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void AnUnregisteredInstallIsAnEvaluationWithItsTrialsLeft()
        {
            var checker = new LicenseChecker();
            Assert.Equal(LicenseState.IsEvaluation, checker.State);
            Assert.Equal(5, checker.TrialCount);
        }

        [Fact]
        public void AnEmptySerialIsInvalid()
        {
            Assert.False(new LicenseChecker().SetLicense("", "me@example.org", out var error));
            Assert.Equal("License is invalid", error);
        }

        [Fact]
        public async Task TheLicenceServersRefusalIsABadSerial()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // AnswerOnce starts listening before SetLicense and is awaited after it, so the
            // blocking SetLicense call finds the listener waiting.
            var request = AnswerOnce(server, "Unknown command");
            // DefaultWebProxy is static, so this setting holds for the whole test process.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);

            Assert.False(new LicenseChecker().SetLicense("SERIAL-1", "me@example.org", out var error));
            Assert.Equal(Resources.Bad_Serial, error);
            var requestLine = await request;
            Assert.Contains("L=SERIAL-1&", requestLine);
            // Through a proxy the request line carries the full URL: "@" must arrive encoded as
            // %40, and the space before the HTTP version shows M is the last query parameter.
            Assert.Contains("&M=me%40example.org ", requestLine);
            server.Stop();
        }

        [Fact]
        public void RenewingWithNoServerToReachAsksForInternet()
        {
            // Binding and then stopping a listener yields a port that nothing listens on, so
            // connecting through the proxy is refused.
            var unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);

            Assert.False(new LicenseChecker().RenewLicense(out var error));
            Assert.Equal(Resources.You_should_have_internet, error);
        }

        /// <summary>
        /// Serves one HTTP exchange: it reads the request line, skips headers up to the blank line
        /// or the end of the stream, then writes a 200 response whose Content-Length equals the
        /// byte count because the body is ASCII.
        /// </summary>
        static async Task<string> AnswerOnce(TcpListener server, string body)
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var reader = new StreamReader(stream);
            var requestLine = await reader.ReadLineAsync();
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
            {
            }
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            return requestLine;
        }
    }
}
