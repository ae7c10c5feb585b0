using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Owin.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REST_API.Tests
{
    /// <summary>The API as Program joins it (config.xml, then WebApp.Start&lt;Startup&gt;), on port 18080.</summary>
    public class Api : IDisposable
    {
        public const string Url = "http://localhost:18080/jmobile/";
        private readonly IDisposable _host;
        public readonly HttpClient Client = new HttpClient();

        public Api()
        {
            Config.ConfigXml.Carregar();
            _host = WebApp.Start<Startup>("http://*:18080/");
        }

        public void Dispose() => _host.Dispose();

        public async Task<string> Get(string page) => await (await Client.GetAsync(Url + page)).Content.ReadAsStringAsync();

        public async Task<string> Post(string page, params string[] form)
        {
            var fields = new FormUrlEncodedContent(form.Select(f => f.Split(new[] { '=' }, 2)).Select(kv => new KeyValuePair<string, string>(kv[0], kv[1])));
            return await (await Client.PostAsync(Url + page, fields)).Content.ReadAsStringAsync();
        }

        /// <summary>Runs SQL on the restaurant's database through the same connection string as the controllers.</summary>
        public static string[] Db(string sql)
        {
            using (var c = new SqlConnection(ConfigurationManager.ConnectionStrings["Diamante"].ConnectionString))
                return c.Query<string>(sql).ToArray();
        }

        /// <summary>A copy of the built program in a new folder, with its App.config settings changed.</summary>
        public static string Install(params string[] settings)
        {
            string dir = Path.Combine(Path.GetTempPath(), "rest_api_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => !f.EndsWith("config.xml")))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            string cfg = Path.Combine(dir, "REST_API.exe.config");
            string text = File.ReadAllText(cfg);
            foreach (var kv in settings.Select(s => s.Split('=')))
                text = Regex.Replace(text, "key=\"" + kv[0] + "\" value=\"[^\"]*\"", "key=\"" + kv[0] + "\" value=\"" + kv[1] + "\"");
            File.WriteAllText(cfg, text);
            return dir;
        }

        public static Process Run(string file, string arguments, string dir)
        {
            return Process.Start(new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = dir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true
            });
        }

        public static string ReadUntil(Process p, string marker)
        {
            var output = new StringBuilder();
            var read = Task.Run(() =>
            {
                for (string line; (line = p.StandardOutput.ReadLine()) != null && !output.AppendLine(line).ToString().Contains(marker);) { }
            });
            Assert.True(read.Wait(30000), output.ToString());
            return output.ToString();
        }

        /// <summary>Waits until the day's log file in dir/logs holds text.</summary>
        public static string WaitForLog(string logDir, string text)
        {
            string path = Path.Combine(logDir, $"api-{DateTime.Now:yyyy-MM-dd}.log"), log = "";
            for (int i = 0; i < 100 && !log.Contains(text); i++, Thread.Sleep(100))
                log = File.Exists(path) ? File.ReadAllText(path) : "";
            return log;
        }
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<Api> { }
}
