/*
 * Record that IDataAccess methods take and return; unset numbers start at zero, DataIni and
 * DataFim at DateTime.MinValue, IdGeracaoExcluido at false, and the three strings
 * DescStatusGeracao, Obs and IdGrupoEquals at null.
 */
using System;

namespace Beltaro.Erp.Receptor.Vendas.Entity
{
    public class RelatorioEquals
    {
        public long IdControleRelatorio { get; set; }
        public long IdRelatorio { get; set; }
        public DateTime DataIni { get; set; }
        public DateTime DataFim { get; set; }
        public long IdGeracao { get; set; }
        public short StatusGeracao { get; set; }
        public string? DescStatusGeracao { get; set; }
        public int QuantidadePaginas { get; set; }
        public bool IdGeracaoExcluido { get; set; }
        public string? Obs { get; set; }
        public string? IdGrupoEquals { get; set; }
    }
}
