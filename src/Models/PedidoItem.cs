/*
 * PedidoItem is a flat record of eleven string properties. Even quantidade, preco_venda and
 * n_pessoas are strings, so this type checks no numeric format and whoever reads them must parse
 * them.
 */
using Newtonsoft.Json;

namespace REST_API.Models
{
    public class PedidoItem
    {
        public string idpedido { get; set; }
        public string codproduto { get; set; }
        public string quantidade { get; set; }
        public string preco_venda { get; set; }
        public string n_pessoas { get; set; }
        public string mesa { get; set; }
        public string obs { get; set; }
        public string lista_pizza { get; set; }
        public string codVendedor { get; set; }
        public string codGuia { get; set; }
        public string lugar { get; set; }
    }
}
