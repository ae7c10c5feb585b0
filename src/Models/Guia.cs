/*
 * Guia holds codguia and nome strings; GuiaResponse wraps an array of them under guias.
 */
namespace REST_API.Models
{
    public class Guia
    {
        public string codguia { get; set; }
        public string nome { get; set; }
    }

    public class GuiaResponse
    {
        public Guia[] guias { get; set; }
    }
}
