/*
 * Takes orders and table queries from a mobile client on .php-style routes under "jmobile",
 * working on a SQL Server database through Dapper. The two write actions add rows to comandas: one
 * inserts a row per order item in a single transaction, the other inserts one marker row whose
 * product code is 'IMPRIMIR'. The two read actions look up a table by its name. One returns its
 * status and open accounts as serialized objects, the other builds an HTML bill from the summed
 * items. Every query is filtered by ConfigXml.IdEmpresa, and empty input gets a 200 reply, either
 * the plain text "VASIO" or an HTML notice.
 */
using Dapper;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using REST_API.Models;
using REST_API.Config;

namespace REST_API.Controllers
{
    [RoutePrefix("jmobile")]
    public class PedidosController : ApiController
    {
        /// <summary>
        /// Re-read from configuration on each access; if the "Diamante" entry is absent, the lookup
        /// yields null and reading ConnectionString throws.
        /// </summary>
        private static string ConnStr => ConfigurationManager.ConnectionStrings["Diamante"].ConnectionString;

        [HttpPost]
        [Route("json_enviarpedidos_itens.php")]
        public IHttpActionResult EnviarPedidos()
        {
            // Result blocks the request thread until the form body is parsed; the "json" field is
            // expected to hold an array of order items.
            var content = Request.Content.ReadAsFormDataAsync().Result;
            // The collection returns null for a missing field, so ?? "" lets the next check treat
            // missing and empty the same way.
            var json = content["json"] ?? "";

            if (string.IsNullOrEmpty(json))
                return ResponseMessage(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("VASIO") });

            // The text "null" deserializes to null, which the next check catches; text that is not
            // a JSON array makes Json.NET throw instead.
            var items = JsonConvert.DeserializeObject<PedidoItem[]>(json);
            if (items == null || items.Length == 0)
                return ResponseMessage(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("VASIO") });

            using (var conn = new SqlConnection(ConnStr))
            {
                conn.Open();
                // BeginTransaction needs the connection already opened on the line above.
                using (var tx = conn.BeginTransaction())
                {
                    foreach (var item in items)
                    {
                        // Each item becomes one row and passes tx, so all rows commit together; if
                        // any insert throws, disposing the uncommitted transaction rolls back the
                        // whole batch. Null fields fall back to "" or "0", and codVendedor is
                        // stored in the codgarcon column.
                        conn.Execute(@"
                            INSERT INTO comandas (empresa_id, mesa, codproduto, quantidade, preco_venda, n_pessoas, obs, codgarcon, codguia, lugar, lista_pizza)
                            VALUES (@empresa, @mesa, @codproduto, @quantidade, @preco_venda, @n_pessoas, @obs, @codVendedor, @codGuia, @lugar, @lista_pizza)",
                            new {
                                empresa = ConfigXml.IdEmpresa,
                                mesa = item.mesa ?? "",
                                codproduto = item.codproduto ?? "",
                                quantidade = item.quantidade ?? "0",
                                preco_venda = item.preco_venda ?? "0",
                                n_pessoas = item.n_pessoas ?? "0",
                                obs = item.obs ?? "",
                                codVendedor = item.codVendedor ?? "0",
                                codGuia = item.codGuia ?? "0",
                                lugar = item.lugar ?? "0",
                                lista_pizza = item.lista_pizza ?? ""
                            }, tx);
                    }
                    // Reached only if every insert succeeded.
                    tx.Commit();
                }
            }

            return ResponseMessage(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("OK") });
        }

        [HttpPost]
        [Route("json_imprimirconta.php")]
        public IHttpActionResult ImprimirConta()
        {
            var content = Request.Content.ReadAsFormDataAsync().Result;
            // The form field named codVendedor carries the table name here, not a seller code.
            var nomeMesa = content["codVendedor"] ?? "";

            if (string.IsNullOrEmpty(nomeMesa))
                return ResponseMessage(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("VASIO") });

            using (var conn = new SqlConnection(ConnStr))
            {
                // Dapper opens the closed connection for this one statement. The marker row uses
                // zeros and empty text, and leaves lugar and lista_pizza to the table's defaults.
                conn.Execute(@"
                    INSERT INTO comandas (empresa_id, mesa, codproduto, quantidade, preco_venda, n_pessoas, obs, codgarcon, codguia)
                    VALUES (@empresa, @mesa, 'IMPRIMIR', '0', '0', '0', '', '0', '0')",
                    new { empresa = ConfigXml.IdEmpresa, mesa = nomeMesa });
            }

            return ResponseMessage(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("OK") });
        }

        [HttpPost]
        [Route("json_consultasaldo.php")]
        public IHttpActionResult ConsultaSaldo()
        {
            var content = Request.Content.ReadAsFormDataAsync().Result;
            var nomeMesa = content["codVendedor"] ?? "";

            if (string.IsNullOrEmpty(nomeMesa))
                return ResponseMessage(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("VASIO") });

            using (var conn = new SqlConnection(ConnStr))
            {
                // HORA is the time-of-day part of the last change, cut to eight characters (for
                // example "14:05:33"). NOLOCK reads without shared locks, so the row may reflect
                // uncommitted changes. The dynamic result is null when no table matches.
                var mesa = conn.QueryFirstOrDefault(@"
                    SELECT
                        SUBSTRING(CAST(CAST(data_ultima_alteracao AS TIME) AS VARCHAR(8)), 1, 8) AS HORA,
                        status_mesa AS STATUS
                    FROM mesa (NOLOCK)
                    WHERE nome_mesa = @mesa AND empresa_id = @empresa",
                    new { mesa = nomeMesa, empresa = ConfigXml.IdEmpresa });

                // An unknown table name gets the same "VASIO" reply as an empty one.
                if (mesa == null)
                    return ResponseMessage(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("VASIO") });

                // Only accounts with status 'N' are listed, one row per guide on the table.
                var contas = conn.Query(@"
                    SELECT
                        guia_id AS CODGUIA,
                        quantidade_pessoas AS QTE_PESSOAS
                    FROM conta_mesa (NOLOCK)
                    WHERE nome_mesa = @mesa AND conta_mesa_status = 'N' AND empresa_id = @empresa",
                    new { mesa = nomeMesa, empresa = ConfigXml.IdEmpresa }).ToList();

                var saldos = new List<Saldo>();

                // Builds one Saldo per open account, each repeating the table's status and hour.
                // TOTAL, TOTAL2 and guia are filled with zero and empty text.
                if (contas.Any())
                {
                    foreach (var conta in contas)
                    {
                        saldos.Add(new Saldo
                        {
                            status = mesa.STATUS?.ToString() ?? "",
                            hora_abertura = mesa.HORA?.ToString() ?? "",
                            TOTAL2 = 0,
                            TOTAL = 0,
                            codguia = conta.CODGUIA?.ToString() ?? "",
                            guia = "",
                            pessoas = conta.QTE_PESSOAS?.ToString() ?? ""
                        });
                    }
                }
                else
                {
                    // A table with no open account still yields a single entry, with empty codguia
                    // and pessoas, so the array is never empty.
                    saldos.Add(new Saldo
                    {
                        status = mesa.STATUS?.ToString() ?? "",
                        hora_abertura = mesa.HORA?.ToString() ?? "",
                        TOTAL2 = 0,
                        TOTAL = 0,
                        codguia = "",
                        guia = "",
                        pessoas = ""
                    });
                }

                // Ok hands the object to Web API content negotiation, so the client's Accept
                // header picks the output format.
                return Ok(new SaldoResponse { SALDOS = saldos.ToArray() });
            }
        }

        /// <summary>
        /// Returns an HTML fragment for display on the client. A GET request reads the table from
        /// the "mesa" query key, and a POST reads it from the "codVendedor" form field.
        /// </summary>
        [HttpPost, HttpGet]
        [Route("json_consultaconta.php")]
        public HttpResponseMessage ConsultaConta()
        {
            string mesa = "";
            if (Request.Method == HttpMethod.Get)
            {
                // ToDictionary throws if the query string repeats a key.
                var query = Request.GetQueryNameValuePairs().ToDictionary(k => k.Key, v => v.Value);
                mesa = query.ContainsKey("mesa") ? query["mesa"] : "";
            }
            else
            {
                var content = Request.Content.ReadAsFormDataAsync().Result;
                mesa = content["codVendedor"] ?? "";
            }
            if (string.IsNullOrEmpty(mesa))
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                    { Content = new StringContent("<html><body><p style='text-align:center;padding:20px;color:#666;'>Nenhum dado encontrado para esta mesa.</p></body></html>", System.Text.Encoding.UTF8, "text/html") };

            using (var conn = new SqlConnection(ConnStr))
            {
                // Groups by product, so repeated orders of one item become a single line. Items
                // with pizza_mista other than 'N' are left out, and each line totals quantity
                // times unit price.
                var itens = conn.Query(@"
                    SELECT
                        SUM(CMI.quantidade) AS TOTQUANT,
                        SUM(CMI.QUANTIDADE * CMI.preco_venda) AS TOTPROD,
                        CMI.cardapio_id AS CODPRODUTO,
                        p.nome_produto AS DESCRICAO,
                        0 AS TAXASERVICO
                    FROM conta_mesa_itens CMI
                    INNER JOIN conta_mesa CM (NOLOCK) ON CMI.conta_mesa_id = CM.conta_mesa_id
                    INNER JOIN produto p (NOLOCK) ON CMI.cardapio_id = p.produto_id
                    WHERE CMI.pizza_mista = 'N' AND CM.nome_mesa = @mesa AND CM.conta_mesa_status = 'N' AND CM.empresa_id = @empresa
                    GROUP BY CMI.cardapio_id, p.nome_produto",
                    new { mesa, empresa = ConfigXml.IdEmpresa }).ToList();

                // A known table with no open items gets an HTML notice rather than an empty bill.
                if (!itens.Any())
                    return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                        { Content = new StringContent("<html><body><p style='text-align:center;padding:20px;color:#666;'>Nenhum item lancado nesta mesa.</p></body></html>", System.Text.Encoding.UTF8, "text/html") };

                var sb = new System.Text.StringBuilder();
                sb.Append("<html><head><meta charset='utf-8'/><meta name='viewport' content='width=device-width,initial-scale=1'/>\n" +
                    "<style>\nbody{font-family:sans-serif;margin:0;padding:12px;background:#FAFBFD;color:#1E293B;}\ntable{width:100%;border-collapse:collapse;font-size:13px;}\nth{background:#42A5F5;color:#fff;padding:10px 6px;text-align:left;font-size:12px;}\ntd{padding:8px 6px;border-bottom:1px solid #E2E8F0;}\ntr:nth-child(even){background:#F1F5F9;}\n.totais td{font-weight:bold;border-top:2px solid #42A5F5;background:#EBF5FF;}\n.total-final td{font-size:15px;color:#1976D2;border-top:2px solid #1976D2;background:#E3F2FD;}\n.right{text-align:right;}\n</style></head><body>");
                sb.Append("<table>");
                sb.Append("<tr><th>Descricao</th><th class='right'>Qtd</th><th class='right'>Unit</th><th class='right'>Total</th></tr>");

                decimal subtotal = 0;
                decimal taxa = 0;
                foreach (var item in itens)
                {
                    // Both sums come back as dynamic values, and null is read as zero.
                    decimal tot = item.TOTPROD != null ? (decimal)item.TOTPROD : 0;
                    decimal tq = item.TOTQUANT != null ? (decimal)item.TOTQUANT : 0;
                    // The unit price is the average over the group, for example 3 units totalling
                    // 30.00 give 10.00. A zero quantity gives 0 instead of dividing by zero.
                    decimal unit = tq > 0 ? tot / tq : 0;
                    subtotal += tot;
                    string descricao = item.DESCRICAO?.ToString();
                    // The product name is HTML-encoded before it goes into the cell. Quantity is
                    // written unformatted, while the money columns use N2, so their separators
                    // follow the server thread's culture.
                    sb.AppendFormat("<tr><td>{0}</td><td class='right'>{1}</td><td class='right'>{2:N2}</td><td class='right'>{3:N2}</td></tr>",
                        System.Net.WebUtility.HtmlEncode(descricao), item.TOTQUANT, unit, tot);
                }

                sb.AppendFormat("<tr class='totais'><td colspan='3'>SUB-TOTAL</td><td class='right'>{0:N2}</td></tr>", subtotal);
                // taxa is never changed from 0, so this row shows zero and the final total equals
                // the subtotal.
                sb.AppendFormat("<tr class='totais'><td colspan='3'>TAXA SERVICO</td><td class='right'>{0:N2}</td></tr>", taxa);
                sb.AppendFormat("<tr class='total-final'><td colspan='3'>TOTAL DA CONTA</td><td class='right'>{0:N2}</td></tr>", subtotal + taxa);
                sb.Append("</table></body></html>");

                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                    { Content = new StringContent(sb.ToString(), System.Text.Encoding.UTF8, "text/html") };
            }
        }
    }
}
