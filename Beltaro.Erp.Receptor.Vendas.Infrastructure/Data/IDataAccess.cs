/*
 * Asynchronous contract, bound to DataAccess per request scope in Program.cs: five methods take a
 * RelatorioEquals or an idGeracao and yield a RelatorioEquals or a bool, and InserirLog takes a
 * CtbChequeCartaoEqualsLog.
 */
using Beltaro.Erp.Receptor.Vendas.Entity;
using System.Threading.Tasks;

namespace Beltaro.Erp.Receptor.Vendas.Infrastructure.Data
{
    public interface IDataAccess
    {
        Task<RelatorioEquals> VerificarRelatorio(RelatorioEquals relatorioEquals_);
        Task<bool> AlterarRelatorio(RelatorioEquals relatorioEquals_);
        Task<bool> AlterarObsRelatorio(RelatorioEquals relatorioEquals_);
        Task<RelatorioEquals> VerificarStatusRelatorio(long idGeracao);
        Task<bool> ExcluirRelatorio(long idGeracao);
        Task InserirLog(CtbChequeCartaoEqualsLog log);
    }
}
