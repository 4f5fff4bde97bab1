using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.WindowsServices;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DravaRex
{
    public class Program
    {


        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Program));
        public static IConfigurationRoot AppSetting { get; set; }
        private static X509Certificate2 certificate = null;
        public static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("WindowService");
                // The app runs as a service unless a debugger is attached or "--console" is
                // passed.
                var isService = !(Debugger.IsAttached || args.Contains("--console"));
                if (isService)
                {
                    Console.WriteLine("Test1");
                    log.Info("Windowservice if block");
                    var pathToExe = Process.GetCurrentProcess().MainModule.FileName;
                    var pathToContentRoot = Path.GetDirectoryName(pathToExe);
                    // A started Windows service does not run in its executable's folder. Without
                    // this, appsettings.json and relative paths would not resolve.
                    Directory.SetCurrentDirectory(pathToContentRoot);
                }
                AppSetting = new ConfigurationBuilder()
                          .SetBasePath(Directory.GetCurrentDirectory())
                          .AddJsonFile("appsettings.json")
                          .Build();
                if (AppSetting.GetSection("CommonProps:WindowServiceSettings:HttpsEnabled")?.Value == "true")
                {

                    // Both enum names are parsed ignoring case. A missing or unknown value throws,
                    // which ends up in the catch below.
                    var httpsCertificateStoreName = (StoreName)Enum.Parse(typeof(StoreName), AppSetting.GetSection("CommonProps:HttpsCertificateConfig:StoreName")?.Value, true);
                    var httpsCertificateStoreLocation = (StoreLocation)Enum.Parse(typeof(StoreLocation), AppSetting.GetSection("CommonProps:HttpsCertificateConfig:StoreLocation")?.Value, true);

                    // Load certificate in profile store and Setting up Kestrel  (for KestrelWindowService)
                    var certificateFromThumbprint = GetCertificateByThumbPrint(AppSetting.GetSection("CommonProps:HttpsCertificateConfig:ThumbPrint")?.Value, httpsCertificateStoreLocation);
                    certificate = GetCertificate(certificateFromThumbprint.Thumbprint, httpsCertificateStoreName, httpsCertificateStoreLocation);
                    var pfx = new X509Certificate2(certificate);

                    // "--console" is removed so it does not reach the host's command-line
                    // configuration.
                    var webhost = CreateWebHostBuilderWithWindowService(args.Where(arg => arg != "--console").ToArray())
                       .UseKestrel(options =>
                       {
                           // Listens on every IPv4 interface. A missing or non-numeric port throws
                           // before the host is built.
                           options.Listen(IPAddress.Any, int.Parse(AppSetting.GetSection("CommonProps:WindowServiceSettings:WindowServiceHttpsPort")?.Value), listenOptions =>
                           {
                               listenOptions.UseHttps(pfx);
                           });
                       })
                       .Build();
                    if (isService)
                    {
                        Console.WriteLine("Test2");
                        webhost.RunAsCustomService();
                    }
                    else
                    {
                        Console.WriteLine("Test3");
                        webhost.Run();
                    }
                    // Run blocks until the host shuts down, so in console mode this line is logged
                    // only after the host stops.
                    log.Info("Windowservice started");
                }
                else
                {
                    var webhost = CreateWebHostBuilderWithWindowService(args.Where(arg => arg != "--console").ToArray())
.UseUrls(AppSetting.GetSection("CommonProps:WindowServiceSettings:WindowServicePort")?.Value)
.Build();
                    if (isService)
                    {
                        webhost.RunAsCustomService();
                    }
                    else
                    {
                        webhost.Run();
                    }
                    log.Info("Windowservice started");
                }



            }
            catch (Exception error)
            {
                // Any startup failure is written to the console and logged as fatal and is not
                // rethrown, so the process simply exits.
                Console.WriteLine(error.Message);
                log.Fatal(error);
            }
        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args)
            => WebHost.CreateDefaultBuilder(args)
                .UseUrls(AppSetting.GetSection("CommonProps:WebHostPort")?.Value)
                .UseStartup<Startup>();

        public static IWebHostBuilder CreateWebHostBuilderWithWindowService(string[] args)
            => WebHost.CreateDefaultBuilder(args)
                .ConfigureLogging((hostingContext, logging) => {
                    // The Windows event log is added alongside the default logging providers; it
                    // exists on Windows only.
                    if (OperatingSystem.IsWindows())
                        logging.AddEventLog();
                })
                .ConfigureAppConfiguration((context, config) => {
                }
                )
                .UseStartup<Startup>();

        private static X509Certificate2 GetCertificate(string thumbprint, StoreName storeName, StoreLocation storeLocation)
        {
            using var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            // Takes the certificate with the thumbprint of the one found by thumbprint.
            var x509Certificate2 = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(x509 => x509.Thumbprint == thumbprint);
            if (x509Certificate2 == null)
            {
                throw new ApplicationException(
                    String.Format("Cannot find certificate: {0} in store: {1} ", thumbprint, storeName));
            }
            store.Close();
            return x509Certificate2;
        }

        private static X509Certificate2 GetCertificateByThumbPrint(string thumbPrint, StoreLocation storeLocation)
        {
            var cert = new X509Certificate2();
            var certStore = new X509Store(storeLocation);
            certStore.Open(OpenFlags.ReadOnly);

            try
            {
                // Whitespace is stripped and the thumbprint uppercased, so a value pasted with
                // spaces or in lowercase still matches. validOnly is false, so expired or
                // untrusted certificates are also returned.
                var certCollection = certStore.Certificates.Find(X509FindType.FindByThumbprint, System.Text.RegularExpressions.Regex.Replace(thumbPrint, @"\s+", "").ToUpper(), false);
                if (certCollection.Count > 0)
                {
                    cert = certCollection[0];
                    return cert;
                }

            }
            finally
            {
                certStore.Close();
            }
            // When no certificate matches, an empty certificate is returned rather than null.
            return cert;

        }

    }
}
