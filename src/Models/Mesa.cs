/*
 * Mesa holds mesa and status strings; MesaResponse wraps an array of them under mesas.
 */
namespace REST_API.Models
{
    public class Mesa
    {
        public string mesa { get; set; }
        public string status { get; set; }
    }

    public class MesaResponse
    {
        public Mesa[] mesas { get; set; }
    }
}
