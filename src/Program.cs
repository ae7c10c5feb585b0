/*
 * Entry point that either hands control to the Windows service control manager or runs the same
 * OWIN host interactively. When the process is not user-interactive and neither --console nor -c
 * was passed, it runs RestApiService and returns. Otherwise it loads config.xml, initializes the
 * file logger, starts the web app on every interface at the ApiPort setting (default 8080), prints
 * the endpoint list and sc install hints, and blocks until ENTER. Config and logger failures only
 * print warnings and startup continues, while a failure starting the host is printed and waits for
 * ENTER before the process exits.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using Microsoft.Owin.Hosting;
using Owin;

namespace REST_API
{
    class Program
    {
        static void Main(string[] args)
        {
            bool console = false;
            // Either flag anywhere in args, in any letter case, forces console mode even for a
            // non-interactive process; all other arguments are ignored.
            foreach (var a in args)
            {
                if (string.Equals(a, "--console", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(a, "-c", StringComparison.OrdinalIgnoreCase))
                {
                    console = true;
                }
            }

            // Se foi iniciado pelo SCM (não tem console de admin), use ServiceBase.Run.
            if (!Environment.UserInteractive && !console)
            {
                ServiceBase.Run(new ServiceBase[] { new RestApiService() });
                return;
            }

            // Modo console: inicia o OWIN e mantém aberto
            var portStr = ConfigurationManager.AppSettings["ApiPort"] ?? "8080";
            string baseUrl = "http://*:" + portStr + "/";

            // Log do arquivo de configuracao + file logger
            try
            {
                // Config is loaded before the logger, in the same order as RestApiService.OnStart.
                // A problem reported through Carregado/UltimoErro only prints a warning, and the
                // returned company id is used just for printing.
                int emp = Config.ConfigXml.Carregar();
                Console.WriteLine($"[Config] empresa_id={emp}  tipo_conexao={Config.ConfigXml.TipoConexao}  ({Config.ConfigXml.CaminhoConfig})");
                if (!Config.ConfigXml.Carregado && !string.IsNullOrEmpty(Config.ConfigXml.UltimoErro))
                    Console.WriteLine("[AVISO] config.xml com problema, usando defaults: " + Config.ConfigXml.UltimoErro);
            }
            catch (Exception cfgEx)
            {
                Console.WriteLine("[AVISO] Falha ao carregar config.xml: " + cfgEx.Message);
            }

            // The placeholder stays if Initialize throws, so the banner still has a value for the
            // log folder.
            string logDir = "(nao inicializado)";
            try
            {
                logDir = Logging.FileLogger.Initialize();
            }
            catch (Exception flEx)
            {
                Console.WriteLine("[AVISO] Falha ao inicializar FileLogger: " + flEx.Message);
            }

            try
            {
                // The host stays up only while the using block runs; leaving it after ENTER
                // disposes the host and stops the server.
                using (WebApp.Start<Startup>(baseUrl))
                {
                    Console.WriteLine("===========================================");
                    Console.WriteLine("  API Backend Diamante (modo console)");
                    Console.WriteLine($"  Rodando em http://localhost:{portStr}/");
                    Console.WriteLine($"  Empresa: {Config.ConfigXml.IdEmpresa}");
                    Console.WriteLine($"  Logs em: {logDir}");
                    Console.WriteLine("===========================================");
                    Console.WriteLine();
                    Console.WriteLine("Endpoints disponiveis:");
                    Console.WriteLine("  GET  /jmobile/json_valida.php");
                    Console.WriteLine("  GET  /jmobile/json_produtos.php");
                    Console.WriteLine("  GET  /jmobile/json_grupos.php");
                    Console.WriteLine("  GET  /jmobile/json_trocas.php");
                    Console.WriteLine("  GET  /jmobile/json_vendedores.php");
                    Console.WriteLine("  GET  /jmobile/json_guias.php");
                    Console.WriteLine("  GET  /jmobile/json_consultamesas.php");
                    Console.WriteLine("  GET  /jmobile/json_consultaconta.php?mesa=XX");
                    Console.WriteLine("  POST /jmobile/json_consultasaldo.php");
                    Console.WriteLine("  POST /jmobile/json_enviarpedidos_itens.php");
                    Console.WriteLine("  POST /jmobile/json_imprimirconta.php");
                    Console.WriteLine();
                    Console.WriteLine("Para instalar como Windows Service (admin):");
                    Console.WriteLine($"  sc create {RestApiService.SERVICE_NAME} binPath= \"<caminho-completo-do-exe>\" start= auto DisplayName= \"{RestApiService.SERVICE_DISPLAY_NAME}\"");
                    Console.WriteLine($"  sc description {RestApiService.SERVICE_NAME} \"{RestApiService.SERVICE_DESCRIPTION}\"");
                    Console.WriteLine($"  sc start {RestApiService.SERVICE_NAME}");
                    Console.WriteLine();
                    Console.WriteLine("Pressione ENTER para encerrar...");
                    Console.ReadLine();
                }
            }
            catch (Exception ex)
            {
                // Only the outer and first inner messages are shown; the stack trace is not
                // printed.
                Console.WriteLine("Erro ao iniciar: " + ex.Message);
                if (ex.InnerException != null)
                    Console.WriteLine("Detalhe: " + ex.InnerException.Message);
                Console.WriteLine();
                Console.WriteLine("Dica: Execute como Administrador se receber erro de permissao.");
                // Keeps the error visible in an interactive window until ENTER is pressed.
                Console.ReadLine();
            }
        }
    }
}
