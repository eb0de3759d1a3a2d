/*
 * Integration tests that call DataAccess directly against the API's configured SQL database, then
 * read the tables back with raw SQL through StandIns.Rows. The database is shared by every test in
 * the collection and rows are not removed, so each test uses its own IdGeracao (100001 to 100007)
 * or its own marker text. Tests look up only their own rows and assert with Contains or
 * DoesNotContain rather than comparing whole result lists. Most tests first create a control row
 * with StandIns.NewRelatorio and pass on the IdControleRelatorio it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Beltaro.Erp.Receptor.Vendas.Entity;
using Xunit;

namespace Beltaro.Erp.Receptor.Vendas.Tests
{
    [Collection("stand-ins")]
    public class DataAccessTests
    {
        readonly StandIns standIns;

        public DataAccessTests(StandIns standIns_) { standIns = standIns_; }

        /// <summary>
        /// Builds a RetornoEquals with one Registro per tuple. VLBRUTO and CLIENTE_NOME are always
        /// "10.50" and "Cliente", which is why the download tests assert those constants for every
        /// stored row.
        /// </summary>
        static RetornoEquals Registros(params (long Controle, string Nsr)[] registros) =>
            new RetornoEquals { registros = new RetornoEquals.Registros { registro = registros.Select(r => new RetornoEquals.Registro { ID_CONTROLE_RELATORIO = r.Controle, NSR = r.Nsr, VLBRUTO = "10.50", CLIENTE_NOME = "Cliente" }).ToList() } };

        [Fact]
        public async Task GerarRelatorio_creates_the_control_row_and_returns_its_id()
        {
            // NewRelatorio writes IdRelatorio 1234, the fixed start date and StatusGeracao 1, so
            // the expected tuple below mirrors those inputs. DescStatusGeracao is the text the row
            // reads back with.
            var gerado = await standIns.NewRelatorio(100001);

            var lido = await standIns.DataAccess().VerificarRelatorio(new RelatorioEquals { IdControleRelatorio = gerado.IdControleRelatorio });

            Assert.True(gerado.IdControleRelatorio > 0);
            // Comparing one tuple checks all four fields in a single assertion, and a failure
            // shows every value.
            Assert.Equal((1234L, new DateTime(2024, 5, 1), 100001L, "CREATED"), (lido.IdRelatorio, lido.DataIni, lido.IdGeracao, lido.DescStatusGeracao));
        }

        [Fact]
        public async Task VerificarStatusRelatorio_lists_sent_requests_without_pages()
        {
            // Only 100002 should be listed. 100003 gets two pages through NewRelatorio's
            // AlterarStatusRelatorio call, and the row with IdGeracao 0 has no generation id yet.
            await standIns.NewRelatorio(100002);
            await standIns.NewRelatorio(100003, paginas: 2);
            await standIns.NewRelatorio(0);

            var ids = (await standIns.DataAccess().VerificarStatusRelatorio()).Select(r => r.IdGeracao).ToList();

            Assert.Contains(100002L, ids);
            Assert.DoesNotContain(100003L, ids);
            Assert.DoesNotContain(0L, ids);
        }

        [Fact]
        public async Task AlterarStatusRelatorio_and_Erro_write_status_pages_and_obs()
        {
            var relatorio = await standIns.NewRelatorio(100004);
            relatorio.StatusGeracao = 2;
            relatorio.QuantidadePaginas = 3;
            await standIns.DataAccess().AlterarStatusRelatorio(relatorio);
            // Read after the plain update, where OBS must still be NULL.
            var semObs = standIns.Rows("SELECT STATUS_GERACAO, QUANTIDADE_PAGINAS, OBS FROM CTB_CONTROLE_RELATORIO_EQUALS WHERE ID_GERACAO = @p0", 100004L).Single();

            relatorio.StatusGeracao = 4;
            relatorio.Obs = "Falha na geração";
            // The error variant writes status and OBS. The expected row below keeps
            // QUANTIDADE_PAGINAS at 3 from the earlier call.
            await standIns.DataAccess().AlterarStatusRelatorioErro(relatorio);
            var erro = standIns.Rows("SELECT STATUS_GERACAO, QUANTIDADE_PAGINAS, OBS FROM CTB_CONTROLE_RELATORIO_EQUALS WHERE ID_GERACAO = @p0", 100004L).Single();

            // Arrays compare element by element including CLR type, so STATUS_GERACAO must be
            // given as short to match the column's value, while the page count is int.
            Assert.Equal(new object?[] { (short)2, 3, DBNull.Value }, semObs);
            Assert.Equal(new object?[] { (short)4, 3, "Falha na geração" }, erro);
        }

        [Fact]
        public async Task VerificarStatusRelatorioDownload_lists_requests_with_pages_until_excluded()
        {
            await standIns.NewRelatorio(100005, paginas: 1);
            var antes = (await standIns.DataAccess().VerificarStatusRelatorioDownload()).Select(r => r.IdGeracao).ToList();

            await standIns.DataAccess().ExcluirRelatorio(100005);
            // The list may come back null once nothing qualifies, so null is treated as an empty
            // list.
            var depois = (await standIns.DataAccess().VerificarStatusRelatorioDownload())?.Select(r => r.IdGeracao).ToList() ?? new List<long>();

            Assert.Contains(100005L, antes);
            Assert.DoesNotContain(100005L, depois);
        }

        [Fact]
        public async Task GerarRelatorioDownload_stores_all_records_or_none()
        {
            long controle = (await standIns.NewRelatorio(100006)).IdControleRelatorio;

            await standIns.DataAccess().GerarRelatorioDownload(Registros((controle, "A-1"), (controle, "A-2")));
            // The second batch puts B-2 under control id 987654321, which has no control row.
            // ThrowsAsync<Exception> passes only when exactly Exception is thrown, not a subtype.
            await Assert.ThrowsAsync<Exception>(() => standIns.DataAccess().GerarRelatorioDownload(Registros((controle, "B-1"), (987654321, "B-2"))));

            var nsrs = standIns.Rows("SELECT NSR, VLBRUTO FROM CTB_CONTROLE_RELATORIO_EQUALS_DOWNLOAD WHERE ID_CONTROLE_RELATORIO = @p0", controle);
            // Only A-1 and A-2 exist, so B-1 was not kept even though it preceded the failing
            // record.
            Assert.Equal(new[] { "A-1", "A-2" }, nsrs.Select(r => r[0]));
            Assert.All(nsrs, r => Assert.Equal("10.50", r[1]));
        }

        [Fact]
        public async Task GravarRelatorioDownload_bulk_copies_the_records()
        {
            long controle = (await standIns.NewRelatorio(100007)).IdControleRelatorio;

            // This variant is synchronous and reports success as a bool.
            Assert.True(standIns.DataAccess().GravarRelatorioDownload(Registros((controle, "C-1"), (controle, "C-2"))));

            var rows = standIns.Rows("SELECT NSR, VLBRUTO, CLIENTE_NOME FROM CTB_CONTROLE_RELATORIO_EQUALS_DOWNLOAD WHERE ID_CONTROLE_RELATORIO = @p0", controle);
            Assert.Equal(new[] { "C-1", "C-2" }, rows.Select(r => r[0]));
            // Skip(1) drops NSR and compares VLBRUTO and CLIENTE_NOME with the constants from
            // Registros.
            Assert.All(rows, r => Assert.Equal(new object?[] { "10.50", "Cliente" }, r.Skip(1)));
        }

        [Fact]
        public async Task IncluiJobAcertoDownload_queues_the_conciliation()
        {
            // Id 42 needs no control row. The queued job is found by its exact command text, which
            // embeds the id.
            await standIns.DataAccess().IncluiJobAcertoDownload(new RelatorioEquals { IdControleRelatorio = 42 });

            var job = standIns.Rows("SELECT STATUS, PROCESSO, ORIGEM FROM LX_PROCESSO_LOG WHERE COMANDO = @p0", "EXEC LX_CONCILIATION_EQUALS @ID_CONTROLE_RELATORIO = 42").Single();
            Assert.Equal(new object?[] { 0, "LX_CONCILIATION_EQUALS", "INTEGRAÇÃO EQUALS" }, job);
        }

        [Fact]
        public async Task BuscaParametroRelatorioVenda_reads_the_report_id()
        {
            // Read as a string, and equal to the IdRelatorio that NewRelatorio and the controller
            // tests use.
            Assert.Equal("1234", await standIns.DataAccess().BuscaParametroRelatorioVenda());
        }

        [Fact]
        public async Task InserirLog_writes_null_fields_as_NULL()
        {
            // Only DataLog and Erro are set. The unique Erro text is the lookup key for the row
            // below.
            await standIns.DataAccess().InserirLog(new CtbChequeCartaoEqualsLog { DataLog = new DateTime(2024, 6, 1, 10, 30, 0), Erro = "erro de teste do log" });

            var log = standIns.Rows("SELECT ID_CARTAO, ID_CABECALHO, ID_CONTROLE_RELATORIO, COD_FILIAL, DATA_LOG FROM CTB_CHEQUE_CARTAO_EQUALS_LOG WHERE ERRO = @p0", "erro de teste do log").Single();
            // Every unset field must come back as DBNull, meaning it was written as SQL NULL.
            Assert.Equal(new object?[] { DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, new DateTime(2024, 6, 1, 10, 30, 0) }, log);
        }
    }
}
