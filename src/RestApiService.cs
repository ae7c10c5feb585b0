/*
 * Windows service lifecycle around the same OWIN host that Program starts in console mode. The
 * constructor sets the service name and stop/shutdown support and prepares an EventLog writer.
 * OnStart loads config.xml, initializes the file logger, then starts the web app and keeps its
 * handle in _owinHost. OnStop disposes that handle and, in a finally block, always calls
 * FileLogger.Shutdown, and OnShutdown reuses OnStop. Messages go through LogInfo/LogError, which
 * swallow any EventLog failure.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using Microsoft.Owin.Hosting;
using Owin;

namespace REST_API
{
    /// <summary>
    /// Windows Service que encapsula o self-hosted OWIN server (Microsoft.AspNet.WebApi.OwinSelfHost).
    /// Pode também rodar como executável console (admin / debug) passando --console.
    /// </summary>
    public class RestApiService : ServiceBase
    {
        public const string SERVICE_NAME = "DiamanteRestApi";
        public const string SERVICE_DISPLAY_NAME = "Diamante REST API";
        public const string SERVICE_DESCRIPTION = "API REST Diamante (OWIN self-hosted) - REST_API";

        /// <summary>
        /// Null until OnStart succeeds and again after OnStop, so a second stop skips disposal.
        /// </summary>
        private IDisposable _owinHost;
        /// <summary>
        /// Source is SERVICE_NAME when it can be set, otherwise it falls back to Application.
        /// </summary>
        private System.Diagnostics.EventLog _eventLog;

        public RestApiService()
        {
            ServiceName = SERVICE_NAME;
            CanStop = true;
            CanShutdown = true;
            // With AutoLog off, start and stop entries come only from LogInfo/LogError.
            AutoLog = false;

            // Event Log setup
            if (!System.Diagnostics.EventLog.SourceExists(SERVICE_NAME))
            {
                // Creating an event source needs elevated rights; a failure is ignored and
                // construction continues.
                try
                {
                    System.Diagnostics.EventLog.CreateEventSource(SERVICE_NAME, "Application");
                }
                catch
                {
                    // Sem privilegio
                }
            }
            _eventLog = new System.Diagnostics.EventLog();
            try { _eventLog.Source = SERVICE_NAME; } catch { _eventLog.Source = "Application"; }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Carrega config.xml primeiro (antes de qualquer FileLogger/Dapper)
                try
                {
                    // Load failures, whether thrown or reported through UltimoErro, are only
                    // logged, and startup proceeds with whatever values ConfigXml then holds.
                    int emp = Config.ConfigXml.Carregar();
                    LogInfo($"config.xml carregado: empresa_id={emp} tipo_conexao={Config.ConfigXml.TipoConexao} caminho={Config.ConfigXml.CaminhoConfig}");
                    if (!Config.ConfigXml.Carregado && !string.IsNullOrEmpty(Config.ConfigXml.UltimoErro))
                    {
                        LogError("Aviso ao carregar config.xml (usando defaults): " + Config.ConfigXml.UltimoErro);
                    }
                }
                catch (Exception cxEx)
                {
                    LogError("FALHA ao carregar config.xml: " + cxEx.Message);
                }

                // Inicializa o file logger
                try
                {
                    var logDir = Logging.FileLogger.Initialize();
                    LogInfo($"FileLogger inicializado. Pasta: {logDir}");
                }
                catch (Exception flEx)
                {
                    // A logger failure is recorded with its inner message and stack trace, but it
                    // does not prevent the API from starting.
                    LogError($"FALHA ao inicializar FileLogger: {flEx.Message}" + (flEx.InnerException != null ? " | Inner: " + flEx.InnerException.Message : "") + " | StackTrace: " + flEx.StackTrace);
                }

                var portStr = ConfigurationManager.AppSettings["ApiPort"] ?? "8080";
                string baseUrl = $"http://*:{portStr}/";

                // Only a failure here or in reading the port reaches the outer catch; rethrowing
                // it makes the service controller treat the start as failed.
                _owinHost = WebApp.Start<Startup>(baseUrl);
                LogInfo($"API iniciada em {baseUrl}");
            }
            catch (Exception ex)
            {
                LogError($"Falha ao iniciar a API: {ex.Message}" + (ex.InnerException != null ? " | Inner: " + ex.InnerException.Message : ""));
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                if (_owinHost != null)
                {
                    _owinHost.Dispose();
                    _owinHost = null;
                }
                LogInfo("API encerrada.");
            }
            catch (Exception ex)
            {
                // Errors while disposing are logged, and the finally block still shuts the logger
                // down.
                LogError($"Erro ao parar a API: {ex.Message}");
            }
            finally
            {
                // Flush + close do file logger ao parar serviço
                try { Logging.FileLogger.Shutdown(); } catch { }
            }
        }

        protected override void OnShutdown()
        {
            // A system shutdown runs the same teardown as a stop, so the host is disposed and the
            // logger closed before the base handler runs.
            OnStop();
            base.OnShutdown();
        }

        /// <summary>Método auxiliar para executar OnStart de fora (modo console).</summary>
        public void RunAsConsole()
        {
            // OnStart never reads its args, so passing null is harmless.
            OnStart(null);
        }

        /// <summary>Método auxiliar para executar OnStop de fora (modo console).</summary>
        public void StopAsConsole()
        {
            OnStop();
        }

        private void LogInfo(string msg)
        {
            // Every write failure is swallowed, so logging cannot break start or stop.
            try { _eventLog.WriteEntry(msg, System.Diagnostics.EventLogEntryType.Information); } catch { /* best-effort */ }
        }

        private void LogError(string msg)
        {
            try { _eventLog.WriteEntry(msg, System.Diagnostics.EventLogEntryType.Error); } catch { /* best-effort */ }
        }
    }
}
