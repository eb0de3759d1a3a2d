/*
 * Log record that IDataAccess.InserirLog takes; only IdCartaoLog and DataLog are non-nullable, so
 * every other property starts as null.
 */
using System;

namespace Beltaro.Erp.Receptor.Vendas.Entity
{
    public class CtbChequeCartaoEqualsLog
    {
        public long IdCartaoLog { get; set; }
        public long? IdCartao { get; set; }
        public long? IdCabecalho { get; set; }
        public long? IdControleRelatorio { get; set; }
        public string? CodFilial { get; set; }
        public DateTime DataLog { get; set; }
        public string? Erro { get; set; }
    }
}
