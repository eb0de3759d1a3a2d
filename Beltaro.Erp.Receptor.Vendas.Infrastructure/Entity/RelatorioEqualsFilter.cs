/*
 * Filter holding DataIni and DataFim as unparsed strings, and FiltroEstabelecimentos as a nullable
 * list of longs.
 */
using System.Collections.Generic;

namespace Beltaro.Erp.Receptor.Vendas.Entity
{
    public class RelatorioEqualsFilter
    {
        public long IdControle { get; set; }
        public long IdRelatorio { get; set; }
        public string? DataIni { get; set; }
        public string? DataFim { get; set; }
        public List<long>? FiltroEstabelecimentos { get; set; }
    }
}
