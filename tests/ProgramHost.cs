using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using DravaRex;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs the program through Program's own builder and Startup in a copy of its content folder
    /// (beside a link to stubs/, which the shipped settings name as ../stubs), with settings
    /// overridden by "Section:Key" pairs. The working directory is the copy while it runs.
    /// </summary>
    public sealed class ProgramHost : IDisposable
    {
        /// <summary>
        /// This walks up from the test binaries to the folder holding DravaRex.sln. If no ancestor
        /// holds it, GetDirectoryName reaches null at the file system root and Path.Combine throws.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        public string ContentRoot { get; }
        public TestServer Server { get; }
        private readonly string _root;
        private readonly string _previousDirectory;

        /// <param name="prepare">Runs in the content folder before the program starts.</param>
        /// <param name="testServices">Changes the program's services after Startup's.</param>
        public ProgramHost(IDictionary<string, string> settings = null, Action prepare = null, Action<IServiceCollection> testServices = null)
        {
            ContentRoot = CreateContentFolder(settings);
            // This is the temp folder holding both the content copy and the stubs link. Dispose
            // deletes all of it.
            _root = Path.GetDirectoryName(ContentRoot);
            _previousDirectory = Directory.GetCurrentDirectory();
            // This is set before prepare and before the builder, so relative paths such as Data/
            // and ./Resources resolve inside the copy.
            Directory.SetCurrentDirectory(ContentRoot);
            prepare?.Invoke();
            // The builder is created after prepare, so the program starts with whatever prepare
            // wrote.
            var builder = Program.CreateWebHostBuilderWithWindowService(new string[0]);
            // ConfigureTestServices runs after Startup's ConfigureServices, so the test's
            // registrations replace the program's own.
            if (testServices != null)
                builder.ConfigureTestServices(testServices);
            Server = new TestServer(builder);
        }

        /// <summary>
        /// A temp copy of the program's content folder with the settings overridden; gives its path.
        /// </summary>
        public static string CreateContentFolder(IDictionary<string, string> settings)
        {
            string root = Directory.CreateTempSubdirectory("dravarex").FullName;
            string contentRoot = Path.Combine(root, "DravaRex");
            CopyContent(Path.Combine(RepoRoot, "DravaRex"), contentRoot);
            // Stubs are linked rather than copied; the settings reach them as ../stubs from the
            // content folder.
            Directory.CreateSymbolicLink(Path.Combine(root, "stubs"), Path.Combine(RepoRoot, "stubs"));
            // Only the copy's settings are rewritten; the repository file is left untouched.
            WriteSettings(Path.Combine(contentRoot, "appsettings.json"), settings);
            return contentRoot;
        }

        public HttpClient CreateClient(string bearerToken = null)
        {
            HttpClient client = Server.CreateClient();
            if (bearerToken != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            return client;
        }

        /// <summary>
        /// The anonymous custom token, as GET /AzureAuth/GetCustomToken gives it when
        /// CommonProps:AllowAnonymous is "true".
        /// </summary>
        public async Task<string> GetAnonymousTokenAsync()
        {
            string answer = await CreateClient().GetStringAsync("/AzureAuth/GetCustomToken");
            return (string)JObject.Parse(answer)["access_token"];
        }

        public static void WriteSettings(string path, IDictionary<string, string> settings)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            // With null settings, the shipped file is rewritten with its values unchanged.
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                // "CommonProps:WindowServiceSettings:HttpsEnabled" sets
                // json["CommonProps"]["WindowServiceSettings"]["HttpsEnabled"]. Missing sections
                // are created, and every value is written as a JSON string. A path through a
                // non-object value throws InvalidCastException.
                string[] keys = setting.Key.Split(':');
                JObject section = json;
                for (int i = 0; i < keys.Length - 1; i++)
                    section = (JObject)(section[keys[i]] ??= new JObject());
                section[keys[keys.Length - 1]] = setting.Value;
            }
            File.WriteAllText(path, json.ToString());
        }

        public void Dispose()
        {
            // The server stops first so it lets go of the folder before the working directory is
            // restored and the folder is deleted. A deletion that still fails leaves the temp
            // folder behind.
            Server.Dispose();
            Directory.SetCurrentDirectory(_previousDirectory);
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private static void CopyContent(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                // The project file is the only top-level file left out.
                if (!file.EndsWith(".csproj"))
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }
            // Only these subfolders are copied, recursively; every other subfolder of the project
            // stays behind.
            foreach (string folder in new[] { "Resources", "wwwroot" })
            {
                string from = Path.Combine(source, folder);
                if (!Directory.Exists(from))
                    continue;
                foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                {
                    string to = Path.Combine(target, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(file, to);
                }
            }
            // Data starts empty, so the program's database file is created inside the copy.
            Directory.CreateDirectory(Path.Combine(target, "Data"));
        }

        private static string FindRepoRoot()
        {
            string folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "DravaRex.sln")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
