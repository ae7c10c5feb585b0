/*
 * PedidoRequest pairs a codVendedor string with json, which is a plain string, so its content
 * stays raw text.
 */
namespace REST_API.Models
{
    public class PedidoRequest
    {
        public string codVendedor { get; set; }
        public string json { get; set; }
    }
}
