using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Http.Cors;
using Newtonsoft.Json.Serialization;
using Owin;

namespace REST_API
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            // O middleware de logging precisa estar ANTES de UseWebApi para capturar tudo
            app.Use<Logging.RequestLoggingMiddleware>();

            var config = new HttpConfiguration();

            // CORS liberado para qualquer origem
            var cors = new EnableCorsAttribute("*", "*", "*");
            // Allows any origin, header and method for every controller.
            config.EnableCors(cors);

            // Apenas JSON (descarta XML)
            config.Formatters.Remove(config.Formatters.XmlFormatter);

            // Mantém o nome original das propriedades no JSON
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver =
                new DefaultContractResolver();

            // Attribute routes map first. The convention route matches a single segment and falls
            // back to Home at the root.
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "{controller}",
                defaults: new { controller = "Home" }
            );

            app.UseWebApi(config);
        }
    }
}
