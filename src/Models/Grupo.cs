/*
 * Grupo holds codgrupo and grupo strings; GrupoResponse wraps an array of them under grupos.
 */
using Newtonsoft.Json;

namespace REST_API.Models
{
    public class Grupo
    {
        public string codgrupo { get; set; }
        public string grupo { get; set; }
    }

    public class GrupoResponse
    {
        public Grupo[] grupos { get; set; }
    }
}
