/*
 * Wraps each OWIN request to write one log entry with the request line, headers, bodies, status,
 * elapsed time and any exception. The request body is read into memory and put back as a fresh
 * stream so later handlers can still read it. The response body is redirected to a memory buffer
 * while the rest of the pipeline runs, then copied to the real stream. Everything is gathered in
 * one StringBuilder and passed to FileLogger.Write in a single call, so the request and response
 * lines of one call stay together. The three settings are read once, when the type is first used.
 */
using Microsoft.Owin;
using System;
using System.Configuration;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;

namespace REST_API.Logging
{
    /// <summary>
    /// Middleware OWIN: registra requisição HTTP, headers, body (entrada + saída) e tempo.
    ///
    /// Configurável via web.config:
    ///   LogBody=true|false             (default: true)
    ///   LogMaxBodyChars=N              (default: 4096 - corta body se maior)
    ///   LogHeaders=true|false          (default: true)
    ///
    /// Body é truncado em MaxBodyChars para não estourar o arquivo de log.
    /// </summary>
    public class RequestLoggingMiddleware : OwinMiddleware
    {
        public RequestLoggingMiddleware(OwinMiddleware next) : base(next) { }

        private static readonly int MaxBodyChars = ReadMaxBodyChars();
        private static readonly bool LogHeaders  = ReadBool("LogHeaders", true);
        private static readonly bool LogBody     = ReadBool("LogBody", true);

        public override async Task Invoke(IOwinContext context)
        {
            // The first eight hex digits of a new GUID tag both the REQ and RES lines so the two
            // can be matched.
            string reqId = Guid.NewGuid().ToString("N").Substring(0, 8);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var sb = new StringBuilder();

            // Lê body da requisição sem consumir o stream original
            string reqBody = null;
            try
            {
                if (LogBody && context.Request.Body != null && context.Request.Body.CanRead)
                    reqBody = await ReadAndBufferRequestBodyAsync(context).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                reqBody = "[erro ao ler body: " + ex.Message + "]";
            }

            sb.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} [REQ #{1}] {2} {3} from {4}",
                DateTime.Now, reqId, context.Request.Method, context.Request.Uri,
                context.Request.RemoteIpAddress ?? "-").AppendLine();

            if (LogHeaders)
            {
                // Authorization, Proxy-Authorization and Cookie values are masked as *** whatever
                // their casing. Values of other multi-valued headers are joined with commas.
                foreach (var h in context.Request.Headers)
                    sb.AppendFormat("    > {0}: {1}", h.Key,
                        IsSensitiveHeader(h.Key) ? "***" : string.Join(", ", h.Value)).AppendLine();
            }
            if (LogBody && !string.IsNullOrEmpty(reqBody))
            {
                sb.AppendFormat("    > Body: {0}", Truncate(reqBody, MaxBodyChars)).AppendLine();
            }

            // Captura o stream de resposta para poder ler depois
            var originalResponseStream = context.Response.Body;
            var responseBuffer = new MemoryStream();
            // Downstream handlers write into this buffer instead of the client stream, which lets
            // the body be read back after they finish.
            context.Response.Body = responseBuffer;

            Exception capturedException = null;
            try
            {
                await Next.Invoke(context).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception is held rather than thrown here, so the response is still copied
                // out and the entry is logged before the exception is rethrown.
                capturedException = ex;
            }
            finally
            {
                sw.Stop();

                string respBody = null;
                // Any failure while reading or copying the buffer is swallowed so the log entry is
                // still written. The finally block restores the original stream and disposes the
                // buffer in every case.
                try
                {
                    responseBuffer.Position = 0;
                    // leaveOpen is true so that disposing the reader does not close the buffer,
                    // which is rewound and copied next.
                    using (var sr = new StreamReader(responseBuffer, Encoding.UTF8, true, 4096, true))
                        respBody = sr.ReadToEnd();

                    responseBuffer.Position = 0;
                    await responseBuffer.CopyToAsync(originalResponseStream).ConfigureAwait(false);
                }
                catch { }
                finally
                {
                    context.Response.Body = originalResponseStream;
                    responseBuffer.Dispose();
                }

                sb.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} [RES #{1}] {2} ({3} ms)",
                    DateTime.Now, reqId, context.Response.StatusCode, sw.ElapsedMilliseconds).AppendLine();

                if (LogBody && !string.IsNullOrEmpty(respBody))
                {
                    sb.AppendFormat("    < Body: {0}", Truncate(respBody, MaxBodyChars)).AppendLine();
                }

                if (capturedException != null)
                {
                    sb.AppendFormat("    !! EXCECAO: {0} -> {1}",
                        capturedException.GetType().Name, capturedException.Message).AppendLine();
                    if (capturedException.StackTrace != null)
                        sb.AppendLine(capturedException.StackTrace);
                }

                // TrimEnd drops the final newline because the worker appends one to each entry.
                FileLogger.Write(sb.ToString().TrimEnd());
            }

            // Rethrows with the original stack trace preserved, only after the entry has been
            // logged.
            if (capturedException != null) ExceptionDispatchInfo.Capture(capturedException).Throw();
        }

        /// <summary>
        /// Lê o body da request inteiro, retorna string e recoloca o stream para ser lido por próximos handlers.
        /// </summary>
        private static async Task<string> ReadAndBufferRequestBodyAsync(IOwinContext context)
        {
            // Lê o stream do request
            var buffer = new MemoryStream();
            // The whole body is buffered in memory. MaxBodyChars limits only what is logged, not
            // what is read.
            await context.Request.Body.CopyToAsync(buffer).ConfigureAwait(false);
            buffer.Position = 0;

            string content;
            using (var sr = new StreamReader(buffer, Encoding.UTF8, true, 4096, true))
                content = sr.ReadToEnd();
            buffer.Position = 0;

            // Recoloca o stream para o resto do pipeline poder ler
            context.Request.Body = buffer;
            return content;
        }

        private static bool IsSensitiveHeader(string name)
        {
            return string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Cookie", StringComparison.OrdinalIgnoreCase);
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s.Length <= max) return s;
            // For a 5000-char body with max 4096, keeps 4096 chars and appends "... [truncado 904
            // chars]".
            return s.Substring(0, max) + "... [truncado " + (s.Length - max).ToString() + " chars]";
        }

        private static int ReadMaxBodyChars()
        {
            int v;
            // Missing, unparsable, zero or negative values give 4096.
            if (int.TryParse(ConfigurationManager.AppSettings["LogMaxBodyChars"], out v) && v > 0)
                return v;
            return 4096;
        }

        private static bool ReadBool(string key, bool defaultValue)
        {
            bool v;
            // bool.TryParse accepts true or false in any casing. A missing key or any other text
            // yields the default.
            if (bool.TryParse(ConfigurationManager.AppSettings[key], out v))
                return v;
            return defaultValue;
        }
    }
}
