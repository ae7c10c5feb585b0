using System.Threading.Tasks;
using Xunit;

namespace REST_API.Tests
{
    /// <summary>The database endpoints, each on rows the test inserts (empresa_id 1, from config.xml).</summary>
    [Collection("api")]
    public class EndpointTests
    {
        private readonly Api _api;

        public EndpointTests(Api api)
        {
            _api = api;
        }

        [Fact]
        public async Task Produtos_ActiveWithCompanyPrice_ThenPizzaMista()
        {
            Api.Db("DELETE FROM produto; DELETE FROM produto_custo; DELETE FROM grupo");
            Assert.Equal("VASIO", await _api.Get("json_produtos.php"));

            Api.Db(@"INSERT INTO grupo (grupo_id, nome_grupo, exiber_cardapio) VALUES (1, 'PIZZAS', 'S'), (2, 'BEBIDAS', 'S');
                INSERT INTO produto (produto_id, ean_principal, grupo_id, nome_produto, tamanho, inativo) VALUES
                    (10, '7891234567890', 1, 'PIZZA CALABRESA', 'G', 'N'), (11, '789', 2, 'COCA COLA', '', 'N'), (12, '1', 2, 'SUCO', '', 'S');
                INSERT INTO produto_custo (produto_id, empresa_id, preco_venda) VALUES (10, 1, 45.5), (11, 1, 6), (11, 2, 7), (12, 1, 5)");
            Assert.Equal("{\"produtos\":["
                + "{\"codproduto\":\"7891234567890\",\"codgrupo\":\"1\",\"descricao\":\"PIZZA CALABRESA\",\"complemento\":\" CALABRESA\",\"precovenda\":\"45.50\",\"tamanho\":\"G\"},"
                + "{\"codproduto\":\"789\",\"codgrupo\":\"2\",\"descricao\":\"COCA COLA\",\"complemento\":\"\",\"precovenda\":\"6.00\",\"tamanho\":\"\"},"
                + "{\"codproduto\":\"0\",\"codgrupo\":\"0\",\"descricao\":\"PIZZA MISTA\",\"complemento\":\"\",\"precovenda\":\"0\",\"tamanho\":\"\"}]}",
                await _api.Get("json_produtos.php"));
        }

        [Fact]
        public async Task Grupos_OnlyShownOnMenu()
        {
            Api.Db("DELETE FROM grupo; INSERT INTO grupo (grupo_id, nome_grupo, exiber_cardapio) VALUES (3, 'INTERNO', 'N')");
            Assert.Equal("VASIO", await _api.Get("json_grupos.php"));

            Api.Db("INSERT INTO grupo (grupo_id, nome_grupo, exiber_cardapio) VALUES (1, 'PIZZAS', 'S'), (2, 'BEBIDAS', 'S')");
            Assert.Equal("{\"grupos\":[{\"codgrupo\":\"1\",\"grupo\":\"PIZZAS\"},{\"codgrupo\":\"2\",\"grupo\":\"BEBIDAS\"}]}", await _api.Get("json_grupos.php"));
        }

        [Fact]
        public async Task Trocas_AllAcompanhamentos()
        {
            Api.Db("DELETE FROM acompanhamento");
            Assert.Equal("VASIO", await _api.Get("json_trocas.php"));

            Api.Db("INSERT INTO acompanhamento (acompanhamento_id, grupo_id, nome_acompanhamento) VALUES (5, 1, 'BORDA CATUPIRY'), (6, 2, 'GELO')");
            Assert.Equal("{\"trocas\":[{\"codtroca\":\"5\",\"codgrupo\":\"1\",\"descricao\":\"BORDA CATUPIRY\"},{\"codtroca\":\"6\",\"codgrupo\":\"2\",\"descricao\":\"GELO\"}]}",
                await _api.Get("json_trocas.php"));
        }

        [Fact]
        public async Task Vendedores_ActiveSellersWithPalmLogin()
        {
            Api.Db("DELETE FROM pessoa; DELETE FROM pessoa_venda");
            Assert.Equal("VASIO", await _api.Get("json_vendedores.php"));

            Api.Db(@"INSERT INTO pessoa (pessoa_id, tipo_vendedor, inativo) VALUES (7, 'S', 'N'), (8, 'S', 'S'), (9, 'N', 'N'), (10, 'S', 'N');
                INSERT INTO pessoa_venda (pessoa_id, login_palm, senha_palm) VALUES (7, 'JOAO', '123'), (8, 'ANA', '1'), (9, 'RUI', '2'), (10, '', '3')");
            Assert.Equal("{\"vendedores\":[{\"codvendedor\":\"7\",\"nome\":\"JOAO\",\"senha\":\"123\"}]}", await _api.Get("json_vendedores.php"));
        }

        [Fact]
        public async Task Guias_AllGuias()
        {
            Api.Db("DELETE FROM guia");
            Assert.Equal("VASIO", await _api.Get("json_guias.php"));

            Api.Db("INSERT INTO guia (guia_id, nome) VALUES (3, 'CARLOS'), (5, 'MARIA')");
            Assert.Equal("{\"guias\":[{\"codguia\":\"3\",\"nome\":\"CARLOS\"},{\"codguia\":\"5\",\"nome\":\"MARIA\"}]}", await _api.Get("json_guias.php"));
        }

        [Fact]
        public async Task ConsultaMesas_CompanyTablesByStatus()
        {
            Api.Db("DELETE FROM mesa");
            Assert.Equal("VASIO", await _api.Get("json_consultamesas.php"));

            Api.Db(@"INSERT INTO mesa (mesa_id, empresa_id, nome_mesa, status_mesa) VALUES
                (2, 1, '06', 'OCUPADA'), (1, 1, '05', 'LIVRE'), (3, 1, '07', 'LIVRE'), (4, 2, '01', 'LIVRE')");
            Assert.Equal("{\"mesas\":[{\"mesa\":\"05\",\"status\":\"LIVRE\"},{\"mesa\":\"07\",\"status\":\"LIVRE\"},{\"mesa\":\"06\",\"status\":\"OCUPADA\"}]}",
                await _api.Get("json_consultamesas.php"));
        }

        [Fact]
        public async Task ConsultaSaldo_OneEntryPerOpenAccount()
        {
            Api.Db(@"DELETE FROM mesa; DELETE FROM conta_mesa;
                INSERT INTO mesa (mesa_id, empresa_id, nome_mesa, status_mesa, data_ultima_alteracao) VALUES
                    (1, 1, '05', 'LIVRE', '2026-12-13 09:15:00'), (2, 1, '06', 'OCUPADA', '2026-12-13 14:30:05.123');
                INSERT INTO conta_mesa (conta_mesa_id, empresa_id, nome_mesa, guia_id, quantidade_pessoas, conta_mesa_status) VALUES
                    (100, 1, '06', 3, 4, 'N'), (101, 1, '06', 5, 2, 'N'), (102, 1, '06', 9, 1, 'S')");

            Assert.Equal("{\"SALDOS\":["
                + "{\"status\":\"OCUPADA\",\"hora_abertura\":\"14:30:05\",\"TOTAL2\":0.0,\"TOTAL\":0.0,\"codguia\":\"3\",\"guia\":\"\",\"pessoas\":\"4\"},"
                + "{\"status\":\"OCUPADA\",\"hora_abertura\":\"14:30:05\",\"TOTAL2\":0.0,\"TOTAL\":0.0,\"codguia\":\"5\",\"guia\":\"\",\"pessoas\":\"2\"}]}",
                await _api.Post("json_consultasaldo.php", "codVendedor=06"));
            Assert.Equal("{\"SALDOS\":[{\"status\":\"LIVRE\",\"hora_abertura\":\"09:15:00\",\"TOTAL2\":0.0,\"TOTAL\":0.0,\"codguia\":\"\",\"guia\":\"\",\"pessoas\":\"\"}]}",
                await _api.Post("json_consultasaldo.php", "codVendedor=05"));
            Assert.Equal("VASIO", await _api.Post("json_consultasaldo.php", "codVendedor=99"));
            Assert.Equal("VASIO", await _api.Post("json_consultasaldo.php", "codVendedor="));
        }

        [Fact]
        public async Task ConsultaConta_BillOfTheOpenAccounts()
        {
            Api.Db(@"DELETE FROM conta_mesa; DELETE FROM conta_mesa_itens; DELETE FROM produto;
                INSERT INTO produto (produto_id, nome_produto) VALUES (10, 'PIZZA CALABRESA'), (11, 'COCA COLA');
                INSERT INTO conta_mesa (conta_mesa_id, empresa_id, nome_mesa, conta_mesa_status) VALUES (100, 1, '06', 'N'), (101, 1, '06', 'N'), (102, 1, '06', 'S'), (103, 1, '05', 'N');
                INSERT INTO conta_mesa_itens (conta_mesa_id, cardapio_id, quantidade, preco_venda, pizza_mista) VALUES
                    (100, 10, 2, 45.5, 'N'), (101, 10, 1, 45.5, 'N'), (100, 11, 3, 6, 'N'), (100, 11, 1, 30, 'S'), (102, 11, 5, 6, 'N')");

            string conta = await _api.Get("json_consultaconta.php?mesa=06");
            Assert.Contains("<tr><td>PIZZA CALABRESA</td><td class='right'>3.000</td><td class='right'>45.50</td><td class='right'>136.50</td></tr>", conta);
            Assert.Contains("<tr><td>COCA COLA</td><td class='right'>3.000</td><td class='right'>6.00</td><td class='right'>18.00</td></tr>", conta);
            Assert.Contains("SUB-TOTAL</td><td class='right'>154.50</td>", conta);
            Assert.Contains("TAXA SERVICO</td><td class='right'>0.00</td>", conta);
            Assert.Contains("TOTAL DA CONTA</td><td class='right'>154.50</td>", conta);
            Assert.Equal(conta, await _api.Post("json_consultaconta.php", "codVendedor=06"));
            Assert.Contains("Nenhum item lancado nesta mesa.", await _api.Get("json_consultaconta.php?mesa=05"));
            Assert.Contains("Nenhum dado encontrado para esta mesa.", await _api.Get("json_consultaconta.php"));
        }

        [Fact]
        public async Task EnviarPedidos_EachItemBecomesAComanda()
        {
            Api.Db("DELETE FROM comandas");
            Assert.Equal("VASIO", await _api.Post("json_enviarpedidos_itens.php", "json=", "codVendedor=7"));
            Assert.Equal("VASIO", await _api.Post("json_enviarpedidos_itens.php", "json=[]", "codVendedor=7"));
            // a batch whose later item fails leaves none of its items behind
            Assert.Contains("Message", await _api.Post("json_enviarpedidos_itens.php", "codVendedor=7", "json=[{\"mesa\":\"07\",\"codproduto\":\"12\"},{\"mesa\":\"07\",\"quantidade\":\"x\"}]"));

            Assert.Equal("OK", await _api.Post("json_enviarpedidos_itens.php", "codVendedor=7", "json=["
                + "{\"mesa\":\"06\",\"codproduto\":\"10\",\"quantidade\":\"2\",\"preco_venda\":\"45.50\",\"n_pessoas\":\"4\",\"obs\":\"sem cebola\",\"codVendedor\":\"7\",\"codGuia\":\"3\",\"lugar\":\"1\",\"lista_pizza\":\"\"},"
                + "{\"mesa\":\"06\",\"codproduto\":\"11\",\"quantidade\":\"1\",\"preco_venda\":\"6\"}]"));
            Assert.Equal(new[] { "1|06|10|2.000|45.50|4|sem cebola|7|3|1", "1|06|11|1.000|6.00|0||0|0|0" },
                Api.Db("SELECT CONCAT(empresa_id, '|', mesa, '|', codproduto, '|', quantidade, '|', preco_venda, '|', n_pessoas, '|', obs, '|', codgarcon, '|', codguia, '|', lugar) FROM comandas ORDER BY codproduto"));
        }

        [Fact]
        public async Task ImprimirConta_AddsAPrintComanda()
        {
            Api.Db("DELETE FROM comandas");
            Assert.Equal("VASIO", await _api.Post("json_imprimirconta.php", "codVendedor="));

            Assert.Equal("OK", await _api.Post("json_imprimirconta.php", "codVendedor=06"));
            Assert.Equal(new[] { "1|06|IMPRIMIR|0.000" }, Api.Db("SELECT CONCAT(empresa_id, '|', mesa, '|', codproduto, '|', quantidade) FROM comandas"));
        }
    }
}
