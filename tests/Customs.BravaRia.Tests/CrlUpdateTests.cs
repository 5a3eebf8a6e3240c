/*
 * Integration tests for fetching CRLs from configured distribution points during offline
 * verification. The constructor signs Document with key AV0001 for the goods element. Each test
 * then adds a point to the common configuration and expects VerifyXml to report revocation or a
 * failed revocation check. Dispose writes back the original bytes of the Mono trust-store CRL, so
 * each test starts with the unrevoked list.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Customs.BravaRia.Configuration;
using Customs.BravaRia.Xml;
using Xunit;

namespace Customs.BravaRia.Tests
{
    /// <summary>
    /// Offline verification fetches the CRL of each configured distribution point from servers on
    /// 127.0.0.1; the point's CRL revokes the AV0001 certificate.
    /// </summary>
    public class CrlUpdateTests : TestEnvironment, IDisposable
    {
        /// <summary>
        /// Certificate check, revocation check and offline mode combined into the single flag word
        /// passed to VerifyXml.
        /// </summary>
        const uint CheckOffline = (uint)(VerifyOptions.CheckCertificate | VerifyOptions.CheckRevocation | VerifyOptions.OfflineVerify);

        /// <summary>
        /// Path of the first .crl file in the Mono user Trust folder; its bytes are saved per
        /// instance and written back in Dispose.
        /// </summary>
        static readonly string TrustCrl = Directory.GetFiles(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "certs", "Trust"), "*.crl")[0];
        static readonly byte[] RevokingCrl = File.ReadAllBytes(Path.Combine(Token, "crl", "revoking.crl"));

        readonly byte[] _trustCrl = File.ReadAllBytes(TrustCrl);
        readonly COM.SignedXml _signedXml = new COM.SignedXml();
        readonly string _signed;

        public CrlUpdateTests()
        {
            // xUnit creates a new instance for each test, so every test gets its own freshly
            // signed document.
            Assert.Equal((int)ResultCode.S_OK, _signedXml.SignXml(Document, "AV0001", new[] { "goods" }, 1, out _signed));
        }

        public void Dispose()
        {
            File.WriteAllBytes(TrustCrl, _trustCrl);
        }

        static void AddPoint(string url, int interval, string login = null, string password = null)
        {
            EditCommonConfig(root =>
            {
                var point = new CrlDistributionPointConfigurationElement { Url = url, Login = login, Password = password };
                point.CrlUpdatePolicy.Interval = interval;
                root.CrlDistributionPoints.Add(point);
            });
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port; the listener stops at once and
            // only the number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void HttpPointRevokesAndIsNotFetchedAgainWithinItsInterval()
        {
            string url = string.Format("http://127.0.0.1:{0}/ca.crl", FreePort());
            int requests = 0;
            var server = new HttpListener();
            // HttpListener prefixes must end with a slash, so removing "ca.crl" leaves the address
            // up to and including the slash after the port.
            server.Prefixes.Add(url.Replace("ca.crl", ""));
            server.Start();
            var thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = server.GetContext();
                        // Each request is counted atomically because the count is read on the test
                        // thread; every response is the revoking CRL.
                        Interlocked.Increment(ref requests);
                        context.Response.OutputStream.Write(RevokingCrl, 0, RevokingCrl.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            // A background thread cannot keep the process alive while it is blocked in GetContext.
            thread.IsBackground = true;
            thread.Start();
            try
            {
                AddPoint(url, 60);
                // The lower bound leaves one second of slack before the call.
                DateTime before = DateTime.Now.AddSeconds(-1);

                Assert.Equal((int)ResultCode.E_CERT_REVOKED, _signedXml.VerifyXml(_signed, "SID-goods", CheckOffline));
                // Updated is read from the user configuration, not from the common one the point
                // was added to.
                Assert.InRange(ConfigManager.OpenUser().Root.CrlDistributionPoints[url].Updated, before, DateTime.Now);

                // Restoring the original CRL removes the revocation. S_OK together with a single
                // request then shows the point was not fetched again within its 60-minute
                // interval.
                File.WriteAllBytes(TrustCrl, _trustCrl);
                Assert.Equal((int)ResultCode.S_OK, _signedXml.VerifyXml(_signed, "SID-goods", CheckOffline));
                Assert.Equal(1, requests);
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void FtpPointWithLoginRevokes()
        {
            string folder = Path.Combine(Path.GetTempPath(), "bravaria-ftp");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "ca.crl"), RevokingCrl);
            int port = FreePort();
            var server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -u bravaria -P secret -d {1}", port, folder))
                { UseShellExecute = false, RedirectStandardError = true });
            try
            {
                // Waits up to 100 × 100 ms = 10 s for the FTP server to accept connections.
                for (int i = 0; i < 100; i++)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                // The credentials match the -u and -P options given to pyftpdlib.
                AddPoint(string.Format("ftp://127.0.0.1:{0}/ca.crl", port), 1440, "bravaria", "secret");

                Assert.Equal((int)ResultCode.E_CERT_REVOKED, _signedXml.VerifyXml(_signed, "SID-goods", CheckOffline));
            }
            finally
            {
                // Kill stops the FTP process even when an assertion failed.
                server.Kill();
            }
        }

        [Theory]
        [InlineData("https://127.0.0.1:{0}/ca.crl")]
        [InlineData("http://127.0.0.1:{0}/ca.crl")]
        public void UnsupportedOrUnreachablePointFailsTheRevocationCheck(string url)
        {
            // https is an unsupported scheme, and plain http points to a port with no listener;
            // both must end in E_REVOCATON_CHECK_FAILED.
            AddPoint(string.Format(url, FreePort()), 1440);
            Assert.Equal((int)ResultCode.E_REVOCATON_CHECK_FAILED, _signedXml.VerifyXml(_signed, "SID-goods", CheckOffline));
        }
    }
}
