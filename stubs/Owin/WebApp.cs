// Stand-in for Microsoft.Owin.Hosting with Microsoft.Owin.Host.HttpListener (not served by any registry
// here): WebApp.Start<TStartup>(url) runs TStartup.Configuration and serves the pipeline on HttpListener.
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Owin;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance(typeof(TStartup)), new object[] { app });
            return new ListenerHost(url, app.Build());
        }

        private class ListenerHost : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly OwinMiddleware _pipeline;

            public ListenerHost(string url, OwinMiddleware pipeline)
            {
                _pipeline = pipeline;
                _listener.Prefixes.Add(url);
                _listener.Start();
                new Thread(Listen) { IsBackground = true, Name = "OwinHttpListener" }.Start();
            }

            private void Listen()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }

            private void Handle(HttpListenerContext ctx)
            {
                var context = new OwinContext();
                context.Request.Method = ctx.Request.HttpMethod;
                context.Request.Uri = ctx.Request.Url;
                context.Request.RemoteIpAddress = ctx.Request.RemoteEndPoint?.Address.ToString();
                context.Request.Body = ctx.Request.InputStream;
                foreach (string key in ctx.Request.Headers.AllKeys)
                    context.Request.Headers[key] = new[] { ctx.Request.Headers[key] };

                var body = context.Response.Body;
                var res = ctx.Response;
                try
                {
                    _pipeline.Invoke(context).Wait();
                    res.StatusCode = context.Response.StatusCode;
                    foreach (var h in context.Response.Headers)
                    {
                        if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                            res.ContentType = h.Value.FirstOrDefault();
                        else if (!string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                            res.AddHeader(h.Key, string.Join(", ", h.Value));
                    }
                }
                catch (Exception)
                {
                    res.StatusCode = 500;
                    body.SetLength(0);
                }
                var bytes = ((System.IO.MemoryStream)body).ToArray();
                res.ContentLength64 = bytes.Length;
                res.OutputStream.Write(bytes, 0, bytes.Length);
                res.Close();
            }

            public void Dispose()
            {
                _listener.Stop();
                _listener.Close();
            }
        }
    }
}
