// Stand-in for Microsoft.Owin (not served by any registry here): the middleware base class and the
// request/response context that RequestLoggingMiddleware uses, nothing more.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; set; }

        public abstract Task Invoke(IOwinContext context);
    }

    public interface IOwinContext
    {
        OwinRequest Request { get; }
        OwinResponse Response { get; }
    }

    public class OwinContext : IOwinContext
    {
        public OwinRequest Request { get; } = new OwinRequest();
        public OwinResponse Response { get; } = new OwinResponse();
    }

    public class OwinRequest
    {
        public string Method { get; set; }
        public System.Uri Uri { get; set; }
        public string RemoteIpAddress { get; set; }
        public IDictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);
        public Stream Body { get; set; }
    }

    public class OwinResponse
    {
        public int StatusCode { get; set; } = 200;
        public IDictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);
        public Stream Body { get; set; } = new MemoryStream();
    }
}
