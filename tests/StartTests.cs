using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public async Task ProgramStartsWithShippedSettingsCreatesDatabaseAndAnswers()
        {
            using var host = new ProgramHost();
            string answer = await host.CreateClient().GetStringAsync("/api/values");
            Assert.Equal("[\"value1\",\"value2\"]", answer);
            // Starting the program creates its database in the copy's Data folder.
            Assert.True(File.Exists(Path.Combine(host.ContentRoot, "Data", "DravaRex.sqlite")));
        }

        [Fact]
        public async Task HttpsStartServesWithTheCertificateFoundByThumbprint()
        {
            // Two certificates in the store: the one named by thumbprint is the one the store lists
            // second, so taking the first certificate would serve the other.
            var added = new List<X509Certificate2>();
            // The certificates go into the current user's personal store, and the finally block
            // removes them.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            for (int i = 0; i < 2; i++)
            {
                using var rsa = RSA.Create(2048);
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using var selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                // Each certificate is reloaded from PFX so the one added to the store carries its
                // private key, which serving HTTPS needs.
                added.Add(X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable));
                store.Add(added[i]);
            }
            var certificate = added.First(c => c.Thumbprint != store.Certificates[0].Thumbprint);
            // Port 0 gets a free port from the system. The listener stops so the program can bind
            // that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The thumbprint is given in lower case, so the lookup must match without regard to
            // case.
            string contentRoot = ProgramHost.CreateContentFolder(new Dictionary<string, string>
            {
                { "CommonProps:WindowServiceSettings:HttpsEnabled", "true" },
                { "CommonProps:WindowServiceSettings:WindowServiceHttpsPort", port.ToString() },
                { "CommonProps:HttpsCertificateConfig:ThumbPrint", certificate.Thumbprint.ToLower() }
            });
            // The program runs as a separate process from the copy so it serves HTTPS on a real
            // port.
            var program = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "DravaRex.dll")}\" --console") { WorkingDirectory = contentRoot, RedirectStandardOutput = true });
            try
            {
                string servedThumbprint = null;
                // The callback accepts any certificate, which the self-signed one needs, and
                // records which certificate was served.
                using var client = new HttpClient(new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, served, chain, errors) => (servedThumbprint = served.Thumbprint) != null
                });
                string answer = null;
                // The test retries up to 150 × 200 ms, about 30 s, while the program starts.
                for (int i = 0; i < 150 && answer == null; i++)
                {
                    try { answer = await client.GetStringAsync($"https://localhost:{port}/api/values"); }
                    catch (HttpRequestException) { await Task.Delay(200); }
                }
                Assert.Equal("[\"value1\",\"value2\"]", answer);
                Assert.Equal(certificate.Thumbprint, servedThumbprint);
            }
            finally
            {
                // The whole process tree is killed, not only the dotnet host.
                program.Kill(true);
                added.ForEach(store.Remove);
                Directory.Delete(Path.GetDirectoryName(contentRoot), true);
            }
        }
    }
}
