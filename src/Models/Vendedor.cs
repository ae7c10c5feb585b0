/*
 * Vendedor holds codvendedor, nome and senha as plain strings; VendedorResponse wraps an array of
 * them under vendedores.
 */
namespace REST_API.Models
{
    public class Vendedor
    {
        public string codvendedor { get; set; }
        public string nome { get; set; }
        public string senha { get; set; }
    }

    public class VendedorResponse
    {
        public Vendedor[] vendedores { get; set; }
    }
}
