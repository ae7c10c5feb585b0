/*
 * Troca holds codtroca, codgrupo and descricao strings; TrocaResponse wraps an array of them under
 * trocas.
 */
namespace REST_API.Models
{
    public class Troca
    {
        public string codtroca { get; set; }
        public string codgrupo { get; set; }
        public string descricao { get; set; }
    }

    public class TrocaResponse
    {
        public Troca[] trocas { get; set; }
    }
}
