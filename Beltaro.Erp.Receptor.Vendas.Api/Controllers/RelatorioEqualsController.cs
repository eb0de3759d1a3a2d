/*
 * Exposes an HTTP API that asks an external report service to generate, list establishments for,
 * look up and delete reports, and keeps a local record of each report in step. Post validates the
 * filter, checks that a local control record exists, sends the generation request through the
 * injected request helper, then saves the returned generation id and a CREATED status locally. Get
 * and Delete look reports up by that generation id, and Delete removes the report remotely before
 * marking it deleted locally. Every action catches any exception, writes a log row through the
 * data access layer and answers 400 with the message.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http.Headers;
using System;
using System.Linq;
using System.Threading.Tasks;


using Microsoft.AspNetCore.Http;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Http.HttpResults;
using System.Net.Http.Json;
using System.Net.Http;
using Newtonsoft.Json;

using Beltaro.Erp.RequestApi;
using Beltaro.Erp.Receptor.Vendas.Infrastructure.Data;
using Beltaro.Erp.Receptor.Vendas.Entity;

namespace Beltaro.Erp.Receptor.Vendas.Api.Controllers
{
    [Produces("application/json")]
    [Route("api/[controller]")]
    [ApiController]
    public class RelatorioEqualsController : Controller
    {
        /// <summary>
        /// Endpoints and tokens for the external service are read from the AppSettings section on
        /// each call, so a missing key reaches the request helpers as null.
        /// </summary>
        private readonly IConfiguration objConfiguration;
        private readonly IRequestData objRequestData;
        private readonly IDataAccess objDataAccess;
        public RelatorioEqualsController(IConfiguration configuration, IDataAccess dataAccess_, IRequestData requestData_)
        {
            objConfiguration = configuration;
            objDataAccess = dataAccess_;
            objRequestData = requestData_;
        }

        [HttpPost()]
        public async Task<IActionResult> Post(RelatorioEqualsFilter relatorioEqualsFilter_)
        {
            // Template for DeserializeAnonymousType; only the numeric "id" of the service's reply
            // is read, as a long.
            var responseModel = new { id = 0L };

            try
            {
                // Each validation failure below is thrown so that the shared catch block logs it
                // and returns it as a 400.
                if (relatorioEqualsFilter_.IdControle <= 0) { throw new Exception("Id Controle Relatório é obrigatório"); }

                // The dates pass through Convert.ToString before parsing, so the format
                // Util.StringToDateTime accepts decides which inputs are valid.
                if (!Util.StringToDateTime(Convert.ToString(relatorioEqualsFilter_.DataIni), out DateTime ini)) { throw new Exception("Data inical inválida"); }

                if (!Util.StringToDateTime(Convert.ToString(relatorioEqualsFilter_.DataFim), out DateTime fim)) { throw new Exception("Data final inválida"); }

                RelatorioEquals _objRelatorioEquals = new RelatorioEquals();
                _objRelatorioEquals.IdControleRelatorio = relatorioEqualsFilter_.IdControle;
                _objRelatorioEquals.DataIni = ini;
                _objRelatorioEquals.DataFim = fim;

                // Serialized before the lookup because the same text is both embedded in the
                // request body and cut apart below to build IdGrupoEquals.
                var jsonArray = System.Text.Json.JsonSerializer.Serialize(relatorioEqualsFilter_.FiltroEstabelecimentos);

                // The lookup result replaces the local object; null means no matching control
                // record, and the request is refused before anything is sent out.
                _objRelatorioEquals = await objDataAccess.VerificarRelatorio(_objRelatorioEquals);
                if (_objRelatorioEquals == null) { throw new Exception("Solicitação não encontrada"); }

                string _strRelatorioEqualsResponse = "";

                // The filtroEstabelecimentos key is sent only for a non-empty list; a null or
                // empty list produces a body with just the id and the two dates.
                if (relatorioEqualsFilter_.FiltroEstabelecimentos != null && relatorioEqualsFilter_.FiltroEstabelecimentos.Count() > 0)
                {
                    // The body is built by string concatenation: IdRelatorio goes in unquoted, the
                    // dates as dd/MM/yyyy strings, and the list as the JSON array serialized
                    // above.
                    _strRelatorioEqualsResponse = objRequestData.Post(objConfiguration.GetSection("AppSettings:EndPointSolicitarRelatorio").Value, "{\"idMovFinanCfg\": " + relatorioEqualsFilter_.IdRelatorio + ", \"dataMovimentacaoInicial\": \"" + ini.ToString("dd/MM/yyyy") + "\", \"dataMovimentacaoFinal\": \"" + fim.ToString("dd/MM/yyyy") + "\", \"filtroEstabelecimentos\": " + jsonArray + "}", objConfiguration.GetSection("AppSettings:TokenSolicitarRelatorio").Value);
                }
                else
                {
                    _strRelatorioEqualsResponse = objRequestData.Post(objConfiguration.GetSection("AppSettings:EndPointSolicitarRelatorio").Value, "{\"idMovFinanCfg\": " + relatorioEqualsFilter_.IdRelatorio + ", \"dataMovimentacaoInicial\": \"" + ini.ToString("dd/MM/yyyy") + "\", \"dataMovimentacaoFinal\": \"" + fim.ToString("dd/MM/yyyy") + "\"}", objConfiguration.GetSection("AppSettings:TokenSolicitarRelatorio").Value);
                }

                // A reply such as {"id": 123} yields id 123, which becomes IdGeracao below.
                var _objRelatorioEqualsResponse = JsonConvert.DeserializeAnonymousType(_strRelatorioEqualsResponse, responseModel);

                // Strips the outer brackets. For [7,9] the text "[7,9]" becomes "7,9]", "]" is at
                // index 3, giving "7,9". For an empty list "[]" becomes "]", index 0, giving "".
                // For a null list "null" becomes "ull", with no "]", also giving "".
                string s = jsonArray.Substring(1);
                int idx = s.IndexOf("]");
                string idGrupoEquals = idx >= 0 ? s.Substring(0, idx) : "";

                // A fresh object, so nothing read by VerificarRelatorio is carried over; only the
                // fields set here reach the two updates.
                _objRelatorioEquals = new RelatorioEquals();
                _objRelatorioEquals.IdControleRelatorio = relatorioEqualsFilter_.IdControle;
                _objRelatorioEquals.IdRelatorio = relatorioEqualsFilter_.IdRelatorio;
                _objRelatorioEquals.DataIni = ini;
                _objRelatorioEquals.DataFim = fim;
                _objRelatorioEquals.IdGeracao = _objRelatorioEqualsResponse.id;
                _objRelatorioEquals.IdGrupoEquals = idGrupoEquals;
                // The enum value is stored both as a short and as its name, so both columns hold
                // the same status.
                _objRelatorioEquals.StatusGeracao = Convert.ToInt16(StatusGeracao.CREATED);
                _objRelatorioEquals.DescStatusGeracao = StatusGeracao.CREATED.ToString();
                _objRelatorioEquals.IdGeracaoExcluido = false;
                _objRelatorioEquals.Obs = "Status 201, relatório incluído com sucesso na base da Equals. Id gerado: " + _objRelatorioEqualsResponse.id;

                // The record fields are updated before the observation text; if the second call
                // fails, the first update stays and the catch still returns 400.
                await objDataAccess.AlterarRelatorio(_objRelatorioEquals);
                await objDataAccess.AlterarObsRelatorio(_objRelatorioEquals);

                return new ObjectResult(_objRelatorioEquals);
            }
            catch (Exception _objException)
            {
                // Log rows from this controller leave the card, header, branch and control ids
                // null and use local time.
                await objDataAccess.InserirLog(new CtbChequeCartaoEqualsLog() { IdCartaoLog = 0, CodFilial = null, DataLog = DateTime.Now, Erro = "Falha ao solicitar o relatório à Equals. \n\r Erro: " + (_objException?.Message ?? _objException?.InnerException?.ToString() ?? "Exception vazia"), IdCabecalho = null, IdCartao = null, IdControleRelatorio = null });

                return BadRequest("Falha ao solicitar o relatório à Equals: " + (_objException?.Message ?? _objException?.InnerException?.Message ?? "Exception vazia."));
            }
        }

        /// <summary>
        /// Calls the service directly with its own HttpClient instead of the injected helper. The
        /// configured token is used as-is as the Basic credential, and the large page size asks for
        /// all establishments in one page.
        /// </summary>
        [HttpGet("GetEstabelecimentos")]
        public async Task<IActionResult> GetEstabelecimentos()
        {
            try
            {
                using HttpClient _objHttpClient = new HttpClient();
                int pageSize = 99999;

                _objHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", objConfiguration.GetSection("AppSettings:TokenSolicitarRelatorioNovo").Value);
                HttpResponseMessage response = await _objHttpClient.GetAsync(objConfiguration.GetSection("AppSettings:EndPointGetEstabelecimentos").Value + "?pageSize=" + pageSize);
                // An error status throws and is logged below instead of being returned as a result.
                response.EnsureSuccessStatusCode();
                string _strEstabelecimentosEqualsResponse = await response.Content.ReadAsStringAsync();
                // The reply is mapped to RetornoEqualsEstabelecimentos and returned as the
                // response body.
                RetornoEqualsEstabelecimentos _objEstabelecimentos = JsonConvert.DeserializeObject<RetornoEqualsEstabelecimentos>(_strEstabelecimentosEqualsResponse);

                return new ObjectResult(_objEstabelecimentos);
            }
            catch (Exception _objException)
            {
                await objDataAccess.InserirLog(new CtbChequeCartaoEqualsLog() { IdCartaoLog = 0, CodFilial = null, DataLog = DateTime.Now, Erro = "Falha ao obter os estabelecimentos. \n\r Erro: " + (_objException?.Message ?? _objException?.InnerException?.ToString() ?? "Exception vazia"), IdCabecalho = null, IdCartao = null, IdControleRelatorio = null });

                return BadRequest("Falha ao obter os estabelecimentos: " + (_objException?.Message ?? _objException?.InnerException?.Message ?? "Exception vazia."));
            }
        }

        /// <summary>
        /// Returns whatever VerificarStatusRelatorio yields; a missing report is not treated as an
        /// error here, so the result wraps a null value.
        /// </summary>
        [HttpGet("{idGeracao}")]
        public async Task<IActionResult> Get(long idGeracao)
        {
            try
            {
                var _objRelatorioEquals = await objDataAccess.VerificarStatusRelatorio(idGeracao);

                return new ObjectResult(_objRelatorioEquals);
            }
            catch (Exception _objException)
            {
                await objDataAccess.InserirLog(new CtbChequeCartaoEqualsLog() { IdCartaoLog = 0, CodFilial = null, DataLog = DateTime.Now, Erro = "Falha ao buscar o relatório. \n\r Erro: " + (_objException?.Message ?? _objException?.InnerException?.ToString() ?? "Exception vazia"), IdCabecalho = null, IdCartao = null, IdControleRelatorio = null });

                return BadRequest("Falha ao buscar o relatório: " + (_objException?.Message ?? _objException?.InnerException?.Message ?? "Exception vazia."));
            }
        }

        /// <summary>
        /// Deletion is refused when no local record exists or it is already flagged deleted, so a
        /// repeated call fails instead of calling the service again.
        /// </summary>
        [HttpDelete("{idGeracao}")]
        public async Task<IActionResult> Delete(long idGeracao)
        {
            try
            {
                RelatorioEquals _objRelatorioEquals = await objDataAccess.VerificarStatusRelatorio(idGeracao);
                if (_objRelatorioEquals == null) { throw new Exception("Relatório não encontrado"); }

                if (_objRelatorioEquals.IdGeracaoExcluido) { throw new Exception("Relatório já foi excluído"); }

                // The remote delete runs before the local one, so if it throws, the local record
                // is left unchanged.
                objRequestData.Delete(objConfiguration.GetSection("AppSettings:EndPointExcluirRelatorio").Value + "/" + idGeracao, objConfiguration.GetSection("AppSettings:TokenExcluirRelatorio").Value);

                await objDataAccess.ExcluirRelatorio(idGeracao);

                // Reread after ExcluirRelatorio so that the response shows the state stored after
                // deletion.
                _objRelatorioEquals = await objDataAccess.VerificarStatusRelatorio(idGeracao);

                return new ObjectResult(_objRelatorioEquals);
            }
            catch (Exception _objException)
            {
                await objDataAccess.InserirLog(new CtbChequeCartaoEqualsLog() { IdCartaoLog = 0, CodFilial = null, DataLog = DateTime.Now, Erro = "Falha ao deletar o relatório. \n\r Erro: " + (_objException?.Message ?? _objException?.InnerException?.ToString() ?? "Exception vazia"), IdCabecalho = null, IdCartao = null, IdControleRelatorio = null });

                return BadRequest("Falha ao deletar o relatório: " + (_objException?.Message ?? _objException?.InnerException?.Message ?? "Exception vazia."));
            }
        }
    }
}
