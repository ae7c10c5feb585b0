// Stand-in for the Owin package's IAppBuilder and for Microsoft.AspNet.WebApi.Owin's UseWebApi
// (not served by any registry here). UseWebApi hands each request to Web API's own HttpServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(Func<OwinMiddleware, OwinMiddleware> middleware);
    }

    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<OwinMiddleware, OwinMiddleware>> _middlewares = new List<Func<OwinMiddleware, OwinMiddleware>>();

        public IAppBuilder Use(Func<OwinMiddleware, OwinMiddleware> middleware)
        {
            _middlewares.Add(middleware);
            return this;
        }

        /// <summary>Joins the middlewares in the order they were added; the last one hands on to a 404.</summary>
        public OwinMiddleware Build()
        {
            OwinMiddleware next = new NotFoundMiddleware();
            for (int i = _middlewares.Count - 1; i >= 0; i--)
                next = _middlewares[i](next);
            return next;
        }

        private class NotFoundMiddleware : OwinMiddleware
        {
            public NotFoundMiddleware() : base(null) { }

            public override Task Invoke(IOwinContext context)
            {
                context.Response.StatusCode = 404;
                return Task.FromResult(0);
            }
        }
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app) where T : OwinMiddleware
        {
            return app.Use(next => (OwinMiddleware)Activator.CreateInstance(typeof(T), next));
        }

        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration config)
        {
            var server = new HttpServer(config);
            return app.Use(next => new WebApiMiddleware(next, server));
        }
    }

    internal class WebApiMiddleware : OwinMiddleware
    {
        private readonly HttpMessageInvoker _invoker;

        public WebApiMiddleware(OwinMiddleware next, HttpServer server) : base(next)
        {
            _invoker = new HttpMessageInvoker(server, false);
        }

        public override async Task Invoke(IOwinContext context)
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), context.Request.Uri)
            {
                Content = new StreamContent(context.Request.Body ?? Stream.Null)
            };
            foreach (var h in context.Request.Headers)
            {
                if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }

            using (var response = await _invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
            {
                context.Response.StatusCode = (int)response.StatusCode;
                var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                foreach (var h in headers)
                    context.Response.Headers[h.Key] = h.Value.ToArray();
                if (response.Content != null)
                    await response.Content.CopyToAsync(context.Response.Body).ConfigureAwait(false);
            }
        }
    }
}
