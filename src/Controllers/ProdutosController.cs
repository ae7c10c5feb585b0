/*
 * Serves read-only catalog data to a mobile client, answering each route to both GET and POST.
 * Each action opens its own SQL Server connection from the "Diamante" connection string and runs
 * one Dapper query. It wraps the rows in a response object for Web API to serialize. When a query
 * yields no rows, the action instead returns status 200 with the plain text "VASIO". Products and
 * tables are filtered by ConfigXml.IdEmpresa and the other lists are not, while the validation
 * route never touches the database.
 */
using Dapper;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Data.SqlClient;
using REST_API.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using REST_API.Config;
using System.Configuration;

namespace REST_API.Controllers
{
	[RoutePrefix("jmobile")]
	public class ProdutosController : ApiController
	{
		/// <summary>
		/// An expression-bodied property, so the connection string is looked up each time an action
		/// opens a connection rather than stored once.
		/// </summary>
		private static string ConnStr => ConfigurationManager.ConnectionStrings["Diamante"].ConnectionString;

		[HttpGet]
		[HttpPost]
		[Route("json_produtos.php")]
		public IHttpActionResult GetProdutos()
		{
			using (var cn = new SqlConnection(ConnStr))
			{
				// The inner joins drop products without a group row or without a produto_custo row
				// for this company. For a product named "PIZZA CALABRESA" with tamanho "G",
				// complemento becomes " CALABRESA", keeping the leading space. A null tamanho
				// fails the comparison, so complemento falls to ''.
				var rows = cn.Query<dynamic>(@"
                    SELECT
                        CAST(p.ean_principal AS NUMERIC(18,0)) AS codproduto,
                        p.grupo_id AS codgrupo,
                        p.nome_produto AS descricao,
                        pc.preco_venda AS precovenda,
                        p.tamanho AS tamanho,
                        CASE WHEN p.tamanho <> ''
                             THEN REPLACE(p.nome_produto, 'PIZZA', '')
                             ELSE '' END AS complemento
                    FROM produto p (NOLOCK)
                    INNER JOIN grupo g (NOLOCK) ON g.grupo_id = p.grupo_id
                    INNER JOIN produto_custo pc (NOLOCK) ON pc.produto_id = p.produto_id AND pc.empresa_id = @empresa
                    WHERE p.inativo = 'N'", new { empresa = ConfigXml.IdEmpresa }).ToList();

				// This check runs before the fixed "PIZZA MISTA" entry is added, so an empty
				// catalog yields "VASIO" rather than a one-item list.
				if (!rows.Any())
				{
					return ResponseMessage(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("VASIO") });
				}

				// Rows are dynamic, so each column is turned into a string, with null becoming "".
				// The price uses invariant culture, so 12.5 becomes "12.5" with a dot, and a null
				// price becomes "0".
				var produtos = rows.Select(r => new Produto
				{
					codproduto = r.codproduto?.ToString() ?? "",
					codgrupo = r.codgrupo?.ToString() ?? "",
					descricao = r.descricao?.ToString() ?? "",
					complemento = r.complemento?.ToString() ?? "",
					precovenda = r.precovenda != null ? Convert.ToDecimal(r.precovenda).ToString(System.Globalization.CultureInfo.InvariantCulture) : "0",
					tamanho = r.tamanho?.ToString() ?? ""
				}).ToList();

				// Added after every queried product with code, group and price "0", so it always
				// appears last in the array.
				produtos.Add(new Produto { codproduto = "0", codgrupo = "0", descricao = "PIZZA MISTA", complemento = "", precovenda = "0", tamanho = "" });

				return Ok(new ProdutoResponse { produtos = produtos.ToArray() });
			}
		}

		[HttpGet]
		[HttpPost]
		[Route("json_grupos.php")]
		public IHttpActionResult GetGrupos()
		{
			using (var cn = new SqlConnection(ConnStr))
			{
				// Only groups with exiber_cardapio = 'S' are listed, and the column aliases map
				// onto Grupo's properties by name.
				var rows = cn.Query<Grupo>(@"
                    SELECT
                        grupo_id AS codgrupo,
                        nome_grupo AS grupo
                    FROM GRUPO
                    WHERE exiber_cardapio = 'S'").ToList();

				if (!rows.Any())
				{
					return ResponseMessage(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("VASIO") });
				}

				return Ok(new GrupoResponse { grupos = rows.ToArray() });
			}
		}

		[HttpGet]
		[HttpPost]
		[Route("json_trocas.php")]
		public IHttpActionResult GetTrocas()
		{
			using (var cn = new SqlConnection(ConnStr))
			{
				// Every acompanhamento row is returned with no company or status filter.
				var rows = cn.Query<Troca>(@"
                    SELECT
                        acompanhamento_id AS codtroca,
                        grupo_id AS codgrupo,
                        nome_acompanhamento AS descricao
                    FROM acompanhamento (NOLOCK)").ToList();

				if (!rows.Any())
				{
					return ResponseMessage(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("VASIO") });
				}

				return Ok(new TrocaResponse { trocas = rows.ToArray() });
			}
		}

		[HttpGet]
		[HttpPost]
		[Route("json_vendedores.php")]
		public IHttpActionResult GetVendedores()
		{
			using (var cn = new SqlConnection(ConnStr))
			{
				// Lists only active people flagged as sellers that have a non-empty login_palm,
				// and sends login_palm and senha_palm as nome and senha.
				var rows = cn.Query<Vendedor>(@"
                    SELECT
                        p.pessoa_id AS codvendedor,
                        pv.login_palm AS nome,
                        pv.senha_palm AS senha
                    FROM pessoa p (NOLOCK)
                    INNER JOIN pessoa_venda pv (NOLOCK) ON p.pessoa_id = pv.pessoa_id
                    WHERE pv.login_palm <> '' AND p.tipo_vendedor = 'S' AND p.inativo = 'N'").ToList();

				if (!rows.Any())
				{
					return ResponseMessage(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("VASIO") });
				}

				return Ok(new VendedorResponse { vendedores = rows.ToArray() });
			}
		}

		[HttpGet]
		[HttpPost]
		[Route("json_guias.php")]
		public IHttpActionResult GetGuias()
		{
			using (var cn = new SqlConnection(ConnStr))
			{
				var rows = cn.Query<Guia>(@"
                    SELECT
                        guia_id AS codguia,
                        nome AS nome
                    FROM GUIA (NOLOCK)").ToList();

				if (!rows.Any())
				{
					return ResponseMessage(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("VASIO") });
				}

				return Ok(new GuiaResponse { guias = rows.ToArray() });
			}
		}

		[HttpGet]
		[HttpPost]
		[Route("json_consultamesas.php")]
		public IHttpActionResult GetMesas()
		{
			using (var cn = new SqlConnection(ConnStr))
			{
				// Sorting by status first, then by mesa_id, keeps tables with the same status
				// together in id order.
				var rows = cn.Query<Mesa>(@"
                    SELECT
                        nome_mesa AS mesa,
                        status_mesa AS status
                    FROM MESA (NOLOCK)
                    WHERE empresa_id = @empresa
                    ORDER BY status_mesa, mesa_id", new { empresa = ConfigXml.IdEmpresa }).ToList();

				if (!rows.Any())
				{
					return ResponseMessage(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("VASIO") });
				}

				return Ok(new MesaResponse { mesas = rows.ToArray() });
			}
		}

		[HttpGet]
		[HttpPost]
		[Route("json_valida.php")]
		public HttpResponseMessage Valida()
		{
			// Always answers "OK" with no query, so a client can check that the service responds.
			return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("OK") };
		}
	}
}
