/*
 * Appends log lines to one file per day through a single background thread fed by a bounded
 * in-memory queue. Write initializes the logger on first use and then only enqueues, so callers do
 * not wait on disk I/O. The worker drains the queue and appends each line under a lock. Initialize
 * fixes the directory that every file path is built from, and Shutdown closes the queue and gives
 * the worker a short window to flush.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;

namespace REST_API.Logging
{
    /// <summary>
    /// Logger em arquivo, com escrita assíncrona via fila interna.
    /// Thread-safe. Tolerante a falhas silenciosas (não quebra caller).
    /// </summary>
    public static class FileLogger
    {
        /// <summary>
        /// Holds at most 10000 pending lines. When it is full, Write's TryAdd returns false at once
        /// and the message is dropped rather than blocking the caller.
        /// </summary>
        private static readonly BlockingCollection<string> _queue
            = new BlockingCollection<string>(10000);

        private static System.Threading.Thread _worker;
        private static volatile bool _running;
        private static string _logDir;
        private static string _lastError;
        private static bool _initialized;

        public static string Initialize()
        {
            if (_initialized) return _logDir;

            // The LogDir app setting wins. When it is blank, a logs folder beside the entry (or
            // executing) assembly is used.
            _logDir = ConfigurationManager.AppSettings["LogDir"];
            if (string.IsNullOrWhiteSpace(_logDir))
            {
                _logDir = Path.Combine(
                    Path.GetDirectoryName(
                        System.Reflection.Assembly.GetEntryAssembly() != null
                            ? System.Reflection.Assembly.GetEntryAssembly().Location
                            : System.Reflection.Assembly.GetExecutingAssembly().Location),
                    "logs");
            }

            Directory.CreateDirectory(_logDir);
            string logFile = GetLogFilePath();
            // The header line is written only when today's file is new, so another start on the
            // same day does not repeat it.
            if (!File.Exists(logFile))
            {
                File.AppendAllText(logFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} === Log iniciado em {_logDir} ==={Environment.NewLine}");
            }

            StartWorker();
            _initialized = true;
            return _logDir;
        }

        private static void StartWorker()
        {
            lock (_writeLock)
            {
                // Checking the flag under the lock keeps a second worker thread from being
                // started.
                if (_running) return;
                _running = true;
                _worker = new System.Threading.Thread(WorkerLoop)
                {
                    IsBackground = true,
                    Name = "FileLoggerWorker"
                };
                _worker.Start();
            }
        }

        private static void WorkerLoop()
        {
            try
            {
                // Blocks until a line arrives, and ends once CompleteAdding has been called and
                // the queue is empty.
                foreach (string line in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        // The path is rebuilt for each line, so writes after midnight go into the
                        // next day's file.
                        string path = GetLogFilePath();
                        lock (_writeLock)
                        {
                            File.AppendAllText(path, line + Environment.NewLine);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed write drops only that line and records the message in
                        // LastError, and the loop continues.
                        _lastError = "Erro ao escrever log: " + ex.Message;
                    }
                }
            }
            catch (Exception)
            {
                _running = false;
            }
        }

        private static string GetLogFilePath()
        {
            string file = $"api-{DateTime.Now:yyyy-MM-dd}.log";
            return Path.Combine(_logDir, file);
        }

        private static readonly object _writeLock = new object();

        /// <summary>
        /// Escreve uma entrada no log (assíncrono).
        /// </summary>
        public static void Write(string message)
        {
            // Null or empty messages are ignored. Failures in lazy initialization or in enqueueing
            // are swallowed so logging never throws into the caller.
            if (string.IsNullOrEmpty(message)) return;
            if (!_initialized)
            {
                try { Initialize(); } catch { return; }
            }
            try
            {
                _queue.TryAdd(message);
            }
            catch { }
        }

        public static string LogDirectory => _logDir;
        public static string LastError => _lastError;

        /// <summary>
        /// Para a thread de escrita (flush). Útil antes de fechar a aplicação.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                _queue.CompleteAdding();
                // Waits at most three seconds, and lines still queued after that may be lost
                // because the worker is a background thread. After CompleteAdding, TryAdd throws,
                // and Write silently discards the message.
                if (_worker != null && _worker.IsAlive)
                    _worker.Join(TimeSpan.FromSeconds(3));
            }
            catch { /* ignore */ }
        }
    }
}
