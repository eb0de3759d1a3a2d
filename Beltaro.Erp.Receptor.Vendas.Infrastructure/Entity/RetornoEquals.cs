/*
 * Nested container for rows: a RetornoEquals holds a Registros, which holds a list of Registro,
 * each one flat row. Apart from ID_CONTROLE_RELATORIO, every Registro property is a nullable
 * string, so any conversion of its text to numbers or dates falls to whatever code reads it. A
 * malformed value therefore causes no failure while the object is filled.
 */
using System.Collections.Generic;

namespace Beltaro.Erp.Receptor.Vendas.Entity
{
    public class RetornoEquals
    {
        /// <summary>
        /// Starts as null because no initializer creates a Registros, so readers must test this
        /// before reaching registro.
        /// </summary>
        public Registros? registros { get; set; }

        public class Registros
        {
            /// <summary>
            /// Also null until assigned; an empty list and null both hold no Registro, but only
            /// null throws on a plain foreach.
            /// </summary>
            public List<Registro>? registro { get; set; }
        }

        // The property order is the column order of CTB_CONTROLE_RELATORIO_EQUALS_DOWNLOAD.
        public class Registro
        {
            /// <summary>
            /// The only value-typed property: it starts at 0 rather than null and keeps 0 until
            /// set, so a row built without it carries 0.
            /// </summary>
            public long ID_CONTROLE_RELATORIO { get; set; }
            public string? NSR { get; set; }
            public string? FILIACAO { get; set; }
            public string? ESTABELECIMENTO { get; set; }
            public string? ESTABELECIMENTOERP { get; set; }
            public string? IDADQUIRENTE { get; set; }
            public string? ADQUIRENTE { get; set; }
            public string? IDMOVIMENTO { get; set; }
            public string? MOVIMENTO { get; set; }
            public string? DTMOVIMENTO { get; set; }
            public string? LOTE { get; set; }
            public string? LOTEUNICO { get; set; }
            public string? PARCELA { get; set; }
            public string? BANCO { get; set; }
            public string? AGENCIA { get; set; }
            public string? CONTA { get; set; }
            public string? SINAL { get; set; }
            public string? VLBRUTO { get; set; }
            public string? VLCOMISSAO { get; set; }
            public string? VLLIQUIDO { get; set; }
            public string? IDBANDEIRA { get; set; }
            public string? BANDEIRA { get; set; }
            public string? IDPRODUTO { get; set; }
            public string? PRODUTO { get; set; }
            public string? DTVENDA { get; set; }
            public string? HRVENDA { get; set; }
            public string? AUTORIZACAO { get; set; }
            public string? NSU { get; set; }
            public string? TID { get; set; }
            public string? PEDIDOADQ { get; set; }
            public string? CARTAO { get; set; }
            public string? TERMINAL { get; set; }
            public string? PARCELAS { get; set; }
            public string? VDA_STATUS { get; set; }
            public string? VDA_CONC { get; set; }
            public string? DTVENCIMENTO { get; set; }
            public string? CLIENTE_CODIGO { get; set; }
            public string? CLIENTE_NOME { get; set; }
            public string? IDUNICOERP { get; set; }
            public string? IDUNICONEGOCIO { get; set; }
            public string? SINALDIFERENCA { get; set; }
            public string? VLDIFERENCA { get; set; }
            public string? MOTIVOANULA { get; set; }
            public string? IDMOVFINAN { get; set; }
        }
    }
}
