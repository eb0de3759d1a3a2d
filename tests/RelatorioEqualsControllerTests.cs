/*
 * Exercises the HTTP API of Program through a WebApplicationFactory client, with the server from
 * StubsProgram answering the calls the API makes outward. A POST takes an existing control row,
 * requests the report from that server and stores the returned generation id, status and message
 * on the row. GET reads a request back by generation id, and DELETE removes it remotely and marks
 * the row. Failed POSTs must answer 400 with a message that also lands in
 * CTB_CHEQUE_CARTAO_EQUALS_LOG.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Beltaro.Erp.Receptor.Vendas.Entity;
using Xunit;

namespace Beltaro.Erp.Receptor.Vendas.Tests
{
    [Collection("stand-ins")]
    public class RelatorioEqualsControllerTests
    {
        readonly StandIns standIns;
        readonly HttpClient client;

        public RelatorioEqualsControllerTests(StandIns standIns_)
        {
            standIns = standIns_;
            // xUnit builds a new class instance for each test, so each test gets its own client
            // over the one shared API.
            client = standIns.Api.CreateClient();
        }

        /// <summary>
        /// Creates a fresh control row with IdGeracao 0 and posts it. dataIni is given day-first
        /// and dataFim in ISO form, so the API must accept both.
        /// </summary>
        async Task<RelatorioEquals> Solicitar(long[]? estabelecimentos)
        {
            var response = await client.PostAsJsonAsync("/api/RelatorioEquals", new { idControle = (await standIns.NewRelatorio()).IdControleRelatorio, idRelatorio = 1234, dataIni = "01/03/2024", dataFim = "2024-03-31", filtroEstabelecimentos = estabelecimentos });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (await response.Content.ReadFromJsonAsync<RelatorioEquals>())!;
        }

        /// <summary>
        /// Establishment ids 12 and 34 are stored comma-joined as "12,34"; a null filter is stored
        /// as an empty string.
        /// </summary>
        [Theory]
        [InlineData(new long[] { 12, 34 }, "12,34")]
        [InlineData(null, "")]
        public async Task Post_requests_the_report_and_saves_the_generation_id(long[]? estabelecimentos, string grupo)
        {
            var relatorio = await Solicitar(estabelecimentos);

            var row = standIns.Rows("SELECT ID_GERACAO, STATUS_GERACAO, ID_GRUPO_EQUALS, OBS FROM CTB_CONTROLE_RELATORIO_EQUALS WHERE ID_CONTROLE_RELATORIO = @p0", relatorio.IdControleRelatorio).Single();
            Assert.True(relatorio.IdGeracao > 0);
            Assert.Equal("CREATED", relatorio.DescStatusGeracao);
            // OBS embeds the generation id returned by the server, and STATUS_GERACAO is read as
            // short.
            Assert.Equal(new object?[] { relatorio.IdGeracao, (short)1, grupo, "Status 201, relatório incluído com sucesso na base da Equals. Id gerado: " + relatorio.IdGeracao }, row);
        }

        [Fact]
        public async Task GetEstabelecimentos_returns_the_establishments()
        {
            var retorno = await client.GetFromJsonAsync<RetornoEqualsEstabelecimentos>("/api/RelatorioEquals/GetEstabelecimentos");

            // Id 12 is also the establishment the POST theory filters by, so it must be in the
            // returned list.
            Assert.Contains(retorno!.estabelecimentos!, e => e.id == 12 && e.nome == "Loja Centro");
        }

        [Fact]
        public async Task Get_returns_the_stored_request_of_a_generation_id()
        {
            var relatorio = await Solicitar(null);

            var lido = await client.GetFromJsonAsync<RelatorioEquals>("/api/RelatorioEquals/" + relatorio.IdGeracao);

            Assert.Equal((relatorio.IdControleRelatorio, relatorio.Obs, false), (lido!.IdControleRelatorio, lido.Obs, lido.IdGeracaoExcluido));

            var semObs = await standIns.NewRelatorio(100008);
            // 100008 is created without a POST, so it has no OBS and Obs must come back null.
            var lidoSemObs = await client.GetFromJsonAsync<RelatorioEquals>("/api/RelatorioEquals/100008");
            Assert.Equal((semObs.IdControleRelatorio, (string?)null), (lidoSemObs!.IdControleRelatorio, lidoSemObs.Obs));
        }

        [Fact]
        public async Task Delete_deletes_at_Equals_and_marks_the_request_once()
        {
            var relatorio = await Solicitar(null);

            // The first DELETE succeeds and returns the updated request.
            var excluido = await (await client.DeleteAsync("/api/RelatorioEquals/" + relatorio.IdGeracao)).Content.ReadFromJsonAsync<RelatorioEquals>();
            var segunda = await client.DeleteAsync("/api/RelatorioEquals/" + relatorio.IdGeracao);
            var desconhecido = await client.DeleteAsync("/api/RelatorioEquals/999999999");

            Assert.Equal((true, (short)5), (excluido!.IdGeracaoExcluido, excluido.StatusGeracao));
            // Calling the server's relatorios endpoint directly answers 404, showing the DELETE
            // reached it.
            Assert.Equal(HttpStatusCode.NotFound, (await new HttpClient().DeleteAsync("http://127.0.0.1:5081/relatorios/" + relatorio.IdGeracao)).StatusCode);
            // Repeating the DELETE is refused with 400, since the row is already marked as
            // deleted.
            Assert.Equal(HttpStatusCode.BadRequest, segunda.StatusCode);
            Assert.Contains("Relatório já foi excluído", await segunda.Content.ReadAsStringAsync());
            Assert.Contains("Relatório não encontrado", await desconhecido.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Each row triggers one check: id 0 is missing, an empty start date, an end date with a
        /// day past its month, a control id with no row, and establishment 99 that the server does
        /// not list. Rows with -1 get a fresh control row first.
        /// </summary>
        [Theory]
        [InlineData(0, "2024-03-01", "2024-03-31", null, "Id Controle Relatório é obrigatório")]
        [InlineData(-1, "", "2024-03-31", null, "Data inical inválida")]
        [InlineData(-1, "01/03/2024", "31/02/2024", null, "Data final inválida")]
        [InlineData(999999999, "01/03/2024", "31/03/2024", null, "Solicitação não encontrada")]
        [InlineData(-1, "01/03/2024", "31/03/2024", 99L, "Estabelecimento não encontrado: 99")]
        public async Task Post_answers_400_and_logs_each_failure(long idControle, string dataIni, string dataFim, long? estabelecimento, string mensagem)
        {
            if (idControle < 0) idControle = (await standIns.NewRelatorio()).IdControleRelatorio;

            var response = await client.PostAsJsonAsync("/api/RelatorioEquals", new { idControle, idRelatorio = 1234, dataIni, dataFim, filtroEstabelecimentos = estabelecimento == null ? null : new[] { estabelecimento } });

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains(mensagem, await response.Content.ReadAsStringAsync());
            // The whole log table is scanned because earlier failures stay in it; one entry
            // containing the message is enough.
            Assert.Contains(standIns.Rows("SELECT ERRO FROM CTB_CHEQUE_CARTAO_EQUALS_LOG"), r => ((string)r[0]!).Contains(mensagem));
        }
    }
}
