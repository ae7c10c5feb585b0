/*
 * Tests the REST host end to end. The first three tests install their own copy with a fixed port,
 * start it as a console program or under mono-service, and check the startup banner, the
 * config.xml it writes, the request log and shutdown. The remaining tests use the host kept by the
 * shared Api fixture to check the validation endpoint, masking and cutting in the request log, and
 * CORS behaviour.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace REST_API.Tests
{
    /// <summary>
    /// The "api" collection passes the shared Api fixture to the constructor and keeps this class
    /// from running in parallel with other classes in that collection.
    /// </summary>
    [Collection("api")]
    public class HostTests
    {
        private readonly Api _api;

        public HostTests(Api api)
        {
            _api = api;
        }

        [Fact]
        public async Task ConsoleStart_WritesDefaultConfig_ServesUntilEnter()
        {
            // Each test that starts its own host uses a separate port (18081, 18082, 18083), so
            // those hosts never bind the same address.
            string dir = Api.Install("ApiPort=18081");
            var p = Api.Run("mono", "REST_API.exe --console", dir);
            // Waiting for the ENTER prompt means the listener is up before the GET below is sent.
            string banner = Api.ReadUntil(p, "Pressione ENTER");

            Assert.Contains("[Config] empresa_id=1  tipo_conexao=1", banner);
            Assert.Contains("POST /jmobile/json_imprimirconta.php", banner);
            // No config.xml existed before start, so this checks the defaults the host wrote to
            // disk.
            Assert.Contains("<empresa_id>1</empresa_id>", File.ReadAllText(Path.Combine(dir, "config.xml")));
            Assert.Equal("OK", await _api.Client.GetStringAsync("http://localhost:18081/jmobile/json_valida.php"));
            // The empty line answers the ENTER prompt, and the host must exit within ten seconds.
            p.StandardInput.WriteLine();
            Assert.True(p.WaitForExit(10000));
        }

        [Fact]
        public async Task ConsoleStart_BadEmpresaKeepsDefault_LogSettingsLeaveOutHeadersAndBody()
        {
            string dir = Api.Install("ApiPort=18082", "LogBody=false", "LogHeaders=false");
            // The non-numeric empresa_id should fall back to 1, while tipo_conexao 2 is read from
            // the file.
            File.WriteAllText(Path.Combine(dir, "config.xml"), "<Config><tipo_conexao>2</tipo_conexao><empresa_id>abc</empresa_id></Config>");
            var p = Api.Run("mono", "REST_API.exe --console", dir);
            Assert.Contains("[Config] empresa_id=1  tipo_conexao=2", Api.ReadUntil(p, "Pressione ENTER"));

            await _api.Client.PostAsync("http://localhost:18082/jmobile/json_valida.php", new StringContent("segredo=1"));
            // Waiting for the response entry "[RES #" ensures the whole exchange is logged before
            // the log is read.
            string log = Api.WaitForLog(Path.Combine(dir, "logs"), "[RES #");
            p.StandardInput.WriteLine();

            Assert.Contains("POST http://localhost:18082/jmobile/json_valida.php", log);
            Assert.Contains("] 200 (", log);
            // LogHeaders=false leaves out the "    >" header lines, and LogBody=false leaves out
            // any Body line.
            Assert.DoesNotContain("    >", log);
            Assert.DoesNotContain("Body", log);
        }

        [Fact]
        public async Task ServiceStart_ServesThenStopsAndFlushesLog()
        {
            string dir = Api.Install("ApiPort=18083");
            var p = Api.Run("mono-service", "--no-daemon -l:service.lock REST_API.exe", dir);
            string answer = null;
            // A service prints no banner to wait for, so the test retries on connection errors: up
            // to 100 tries, 200 ms apart, about 20 seconds.
            for (int i = 0; i < 100 && answer == null; i++)
            {
                try { answer = await _api.Client.GetStringAsync("http://localhost:18083/jmobile/json_valida.php"); }
                catch (HttpRequestException) { await Task.Delay(200); }
            }
            Assert.Equal("OK", answer);

            // kill sends the default signal to stop the service; the log checks below run only
            // after the process has exited.
            System.Diagnostics.Process.Start("kill", p.Id.ToString()).WaitForExit();
            Assert.True(p.WaitForExit(10000));
            Assert.True(File.Exists(Path.Combine(dir, "config.xml")));
            Assert.Contains("< Body: OK", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "logs"))[0]));
        }

        [Fact]
        public async Task Valida_AnswersOkToGetAndPost()
        {
            Assert.Equal("OK", await _api.Get("json_valida.php"));
            Assert.Equal("OK", await _api.Post("json_valida.php", "a=1"));
        }

        [Fact]
        public async Task RequestLog_MasksSecrets_CutsLongBodies()
        {
            // With a 5000-character body and a reported cut of 904, the log keeps 5000 − 904 =
            // 4096 characters.
            var request = new HttpRequestMessage(HttpMethod.Post, Api.Url + "json_valida.php") { Content = new StringContent(new string('x', 5000)) };
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer segredo");
            request.Headers.TryAddWithoutValidation("Cookie", "sessao=segredo");
            request.Headers.Add("X-Teste", "log-do-pedido");
            await _api.Client.SendAsync(request);

            // The unique X-Teste header picks out this request's entry among others in the shared
            // log directory.
            string log = Api.WaitForLog(Logging.FileLogger.LogDirectory, "X-Teste: log-do-pedido");
            Assert.Contains("POST " + Api.Url + "json_valida.php from 127.0.0.1", log);
            Assert.Contains("> Authorization: ***", log);
            Assert.Contains("> Cookie: ***", log);
            // Both masked header values contain "segredo", so its absence shows neither was
            // written.
            Assert.DoesNotContain("segredo", log);
            Assert.Contains("... [truncado 904 chars]", log);
        }

        [Fact]
        public async Task Cors_AnswersPreflight_JsonOnly()
        {
            var preflight = new HttpRequestMessage(HttpMethod.Options, Api.Url + "json_enviarpedidos_itens.php");
            preflight.Headers.Add("Origin", "http://garcom.local");
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            var answer = await _api.Client.SendAsync(preflight);
            Assert.Equal(200, (int)answer.StatusCode);
            Assert.Equal("*", string.Join(",", answer.Headers.GetValues("Access-Control-Allow-Origin")));
            Assert.Equal("POST", string.Join(",", answer.Headers.GetValues("Access-Control-Allow-Methods")));

            // One group row is seeded so json_grupos.php has data to return.
            Api.Db("DELETE FROM grupo; INSERT INTO grupo (grupo_id, nome_grupo, exiber_cardapio) VALUES (1, 'PIZZAS', 'S')");
            var get = new HttpRequestMessage(HttpMethod.Get, Api.Url + "json_grupos.php");
            get.Headers.Add("Origin", "http://garcom.local");
            // Asking for XML still gets JSON, and the CORS header is also present on an ordinary
            // GET.
            get.Headers.Add("Accept", "application/xml");
            answer = await _api.Client.SendAsync(get);
            Assert.Equal("application/json", answer.Content.Headers.ContentType.MediaType);
            Assert.Equal("*", string.Join(",", answer.Headers.GetValues("Access-Control-Allow-Origin")));
        }
    }
}
