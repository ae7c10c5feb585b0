/*
 * Loads a company id and a connection type from a config.xml beside the running assembly, and
 * writes a default file first when none exists. Carregar is the only entry point. Under a lock it
 * resets both values to their defaults, resolves the path, loads the XML, and overwrites each
 * value only when its element holds usable text. Callers read IdEmpresa, TipoConexao, Carregado
 * and UltimoErro after calling Carregar.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace REST_API.Config
{
    /// <summary>
    /// Lê config.xml do diretorio da aplicacao (zero dependencia de ConfigurationManager/web.config).
    ///
    /// Formato esperado:
    /// <![CDATA[
    /// <?xml version="1.0" encoding="utf-8"?>
    /// <Config>
    ///     <tipo_conexao>2</tipo_conexao>
    ///     <empresa_id>2433</empresa_id>
    /// </Config>
    /// ]]>
    /// </summary>
    public static class ConfigXml
    {
        /// <summary>
        /// Serializes concurrent Carregar calls so two loads never interleave their writes to the
        /// static properties.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>IdEmpresa lido (default 1).</summary>
        public static int IdEmpresa { get; private set; }

        /// <summary>TipoConexao lido (default "1").</summary>
        public static string TipoConexao { get; private set; }

        /// <summary>Caminho completo do config.xml usado.</summary>
        public static string CaminhoConfig { get; private set; }

        /// <summary>Mensagem de erro se leitura falhou.</summary>
        public static string UltimoErro { get; private set; }

        /// <summary>True se a ultima leitura foi bem sucedida.</summary>
        public static bool Carregado { get; private set; }

        /// <summary>
        /// Le o config.xml e atualiza IdEmpresa + TipoConexao.
        /// </summary>
        public static int Carregar()
        {
            lock (_lock)
            {
                try
                {
                    // Defaults are restored on every call, so an element removed from the file
                    // falls back to 1 and "1" instead of keeping the previous load's value.
                    IdEmpresa = 1;
                    TipoConexao = "1";

                    CaminhoConfig = MontarCaminho();

                    if (!File.Exists(CaminhoConfig))
                    {
                        // Cria um config.xml default se nao existir
                        CriarArquivoPadrao(CaminhoConfig, 1);
                    }

                    var doc = new XmlDocument();
                    // A null resolver keeps the load from fetching external DTDs or entities.
                    doc.XmlResolver = null;
                    doc.Load(CaminhoConfig);

                    var tipoNode = doc.SelectSingleNode("Config/tipo_conexao");
                    if (tipoNode != null && !string.IsNullOrWhiteSpace(tipoNode.InnerText))
                        TipoConexao = tipoNode.InnerText.Trim();

                    var empresaNode = doc.SelectSingleNode("Config/empresa_id");
                    int v;
                    // Only a positive integer replaces the default: "2433" gives 2433, while "0",
                    // "-5" or "abc" leave IdEmpresa at 1.
                    if (empresaNode != null
                        && !string.IsNullOrWhiteSpace(empresaNode.InnerText)
                        && int.TryParse(empresaNode.InnerText.Trim(), out v)
                        && v > 0)
                    {
                        IdEmpresa = v;
                    }

                    Carregado = true;
                    UltimoErro = null;
                    return IdEmpresa;
                }
                catch (Exception ex)
                {
                    // The id returned here is whatever was set before the exception, which is the
                    // default 1 unless empresa_id had already been parsed.
                    UltimoErro = ex.Message;
                    Carregado = false;
                    return IdEmpresa;
                }
            }
        }

        private static string MontarCaminho()
        {
            // Uses the executing assembly's folder when GetEntryAssembly returns null.
            string dir = Path.GetDirectoryName(
                Assembly.GetEntryAssembly() != null
                    ? Assembly.GetEntryAssembly().Location
                    : Assembly.GetExecutingAssembly().Location);
            return Path.Combine(dir, "config.xml");
        }

        private static void CriarArquivoPadrao(string caminho, int idEmpresa)
        {
            using (var writer = new XmlTextWriter(caminho, null))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("Config");
                // Writes the same connection type that Carregar uses as its default, and the id
                // passed in, which is 1 from Carregar.
                writer.WriteElementString("tipo_conexao", "1");
                writer.WriteElementString("empresa_id", idEmpresa.ToString());
                writer.WriteEndElement();
                writer.Close();
            }
        }
    }
}
