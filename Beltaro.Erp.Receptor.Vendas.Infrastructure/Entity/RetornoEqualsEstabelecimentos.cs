/*
 * Container whose estabelecimentos list stays null until assigned; each Estabelecimento pairs a
 * long id with a nullable nome.
 */
using System.Collections.Generic;

namespace Beltaro.Erp.Receptor.Vendas.Entity
{
    public class RetornoEqualsEstabelecimentos
    {
        public List<Estabelecimento>? estabelecimentos { get; set; }

        public class Estabelecimento
        {
            public long id { get; set; }
            public string? nome { get; set; }
        }
    }
}
