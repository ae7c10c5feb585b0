// Stand-in for Microsoft.AspNet.WebApi.Cors (not served by any registry here): a global CORS policy
// that answers preflight requests and adds Access-Control-Allow-Origin to responses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Cors;

namespace System.Web.Http.Cors
{
    public class EnableCorsAttribute : Attribute
    {
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            Origins = origins;
            Headers = headers;
            Methods = methods;
        }

        public string Origins { get; }
        public string Headers { get; }
        public string Methods { get; }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration config, EnableCorsAttribute policy)
        {
            config.MessageHandlers.Add(new CorsMessageHandler(policy));
        }

        private class CorsMessageHandler : DelegatingHandler
        {
            private readonly EnableCorsAttribute _policy;

            public CorsMessageHandler(EnableCorsAttribute policy)
            {
                _policy = policy;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (!request.Headers.Contains("Origin"))
                    return await base.SendAsync(request, cancellationToken);

                string origin = request.Headers.GetValues("Origin").First();
                bool allowed = _policy.Origins == "*" || _policy.Origins.Split(',').Any(o => string.Equals(o.Trim(), origin, StringComparison.OrdinalIgnoreCase));
                HttpResponseMessage response;
                if (request.Method == HttpMethod.Options && request.Headers.Contains("Access-Control-Request-Method"))
                {
                    response = new HttpResponseMessage(allowed ? HttpStatusCode.OK : HttpStatusCode.BadRequest);
                    if (allowed)
                    {
                        response.Headers.Add("Access-Control-Allow-Methods", _policy.Methods == "*" ? request.Headers.GetValues("Access-Control-Request-Method") : new[] { _policy.Methods });
                        IEnumerable<string> requested;
                        if (request.Headers.TryGetValues("Access-Control-Request-Headers", out requested))
                            response.Headers.Add("Access-Control-Allow-Headers", _policy.Headers == "*" ? requested : new[] { _policy.Headers });
                    }
                }
                else
                {
                    response = await base.SendAsync(request, cancellationToken);
                }
                if (allowed)
                    response.Headers.Add("Access-Control-Allow-Origin", _policy.Origins == "*" ? "*" : origin);
                return response;
            }
        }
    }
}
