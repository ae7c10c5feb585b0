/*
 * Produto holds six string fields, precovenda included, so prices stay text, and codgrupo uses the
 * same key name as Grupo; ProdutoResponse wraps an array under produtos.
 */
namespace REST_API.Models
{
    public class Produto
    {
        public string codproduto { get; set; }
        public string codgrupo { get; set; }
        public string descricao { get; set; }
        public string complemento { get; set; }
        public string precovenda { get; set; }
        public string tamanho { get; set; }
    }

    public class ProdutoResponse
    {
        public Produto[] produtos { get; set; }
    }
}
