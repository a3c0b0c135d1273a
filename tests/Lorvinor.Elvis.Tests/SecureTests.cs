/*
 * Checks that the MQTT driver presents a client certificate found by name in the current user's
 * store over TLS, and fails with a logged message when the name is absent. A test CA, a server
 * certificate and a client certificate are issued in memory. The CA and server files go to a
 * temporary folder for a broker that demands client certificates.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.MQTT;
using Xunit;

namespace Lorvinor.Elvis.Tests
{
    public class SecureTests
    {
        /// <summary>
        /// Makes an RSA 2048 certificate; an authority is self-signed and ignores issuer and usage,
        /// any other is signed by issuer with one extended key usage.
        /// </summary>
        private static X509Certificate2 Issue(X509Certificate2 issuer, string subject, string usage, bool isAuthority = false)
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks the certificate as CA or not, with no path length limit, as a critical
                // extension.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(isAuthority, false, 0, true));
                if (isAuthority)
                {
                    // Valid from one day before to one day after now, so leaves issued from it fit
                    // inside that window.
                    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                }
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usage) }, false));
                var names = new SubjectAlternativeNameBuilder();
                // The localhost name matches the HostName the driver connects to.
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                // Leaves reuse the issuer's validity and get a random 8-byte serial;
                // CopyWithPrivateKey attaches the key so the server key can be exported and the
                // client certificate can authenticate.
                return request.Create(issuer, issuer.NotBefore, issuer.NotAfter, RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
            }
        }

        [Fact]
        public void SecureConnectionPresentsTheNamedClientCertificateOfTheStore()
        {
            // mosquitto, started as root, reads them as its own user
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            X509Certificate2 authority = Issue(null, "CN=Elvis Test CA", null, true);
            // Server authentication usage; the client certificate below gets client
            // authentication.
            X509Certificate2 server = Issue(authority, "CN=localhost", "1.3.6.1.5.5.7.3.1");
            // A unique name keeps the store lookup from matching certificates left by other runs.
            string clientName = "Elvis Test Client " + Guid.NewGuid().ToString("N");
            X509Certificate2 client = Issue(authority, "CN=" + clientName, "1.3.6.1.5.5.7.3.2");
            File.WriteAllText(Path.Combine(folder, "ca.pem"), authority.ExportCertificatePem());
            File.WriteAllText(Path.Combine(folder, "server.pem"), server.ExportCertificatePem());
            File.WriteAllText(Path.Combine(folder, "server.key"), server.GetRSAPrivateKey().ExportPkcs8PrivateKeyPem());

            var log = new StringWriter();
            TextWriter console = Console.Out;
            // The CA goes into Root so the server chain validates, and the client into My for
            // lookup by name; the broker requires a certificate chained to ca.pem.
            using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            using (var broker = new MosquittoBroker(port => $"listener {port} localhost\nallow_anonymous true\nrequire_certificate true\ncafile {folder}/ca.pem\ncertfile {folder}/server.pem\nkeyfile {folder}/server.key\n"))
            {
                root.Open(OpenFlags.ReadWrite);
                my.Open(OpenFlags.ReadWrite);
                root.Add(authority);
                my.Add(client);
                try
                {
                    var configuration = new MQTTDriverConfiguration { HostName = "localhost", Port = broker.Port, Secure = true, CertificateStore = StoreLocation.CurrentUser, ClientCertificateName = clientName, Prefix = "secure" };
                    // Receiving the written value back shows the TLS session with the client
                    // certificate carried traffic.
                    using (var host = new DriverHost(configuration, folder, DriverHost.Datapoint("gate/open", typeof(bool))))
                    {
                        host.Driver.Open();
                        Assert.True(host.WaitForStatus(true));
                        host.Write("gate/open", true);
                        Assert.Equal(true, host.WaitForValue(DebugProcessPortEventType.Receive, "gate/open"));
                    }

                    // A name missing from the store should make Open log the failure and report
                    // one false status.
                    configuration.ClientCertificateName = "No Such Client";
                    // Console output is captured only during Open so the message can be asserted.
                    Console.SetOut(log);
                    using (var host = new DriverHost(configuration, folder, DriverHost.Datapoint("gate/closed", typeof(bool))))
                    {
                        host.Driver.Open();
                        Console.SetOut(console);
                        Assert.Contains("Could not find valid certificate named \"No Such Client\"", log.ToString());
                        Assert.Equal(new[] { false }, host.Statuses);
                    }
                }
                finally
                {
                    // Restores the console and removes both certificates even when an assertion
                    // fails.
                    Console.SetOut(console);
                    root.Remove(authority);
                    my.Remove(client);
                }
            }
        }
    }
}
