/*
 * Reads and writes report-control rows and downloaded report rows in a SQL Server database. Each
 * public method opens its own SqlConnection from the connection string built in the constructor,
 * runs one stored procedure or SQL statement, and closes the connection in finally. Reader methods
 * map result rows onto RelatorioEquals objects and turn STATUS_GERACAO text into a StatusGeracao
 * value. The rows inside a RetornoEquals are stored either with one procedure call per row inside
 * a transaction, or with one SqlBulkCopy of a DataTable built by reflection. The ADO.NET fields
 * are shared by all methods and each call overwrites them, so no call order is required.
 */
using Beltaro.Erp.Receptor.Vendas.Entity;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Beltaro.Erp.Receptor.Vendas.Infrastructure.Data
{
    /// <summary>
    /// The class keeps one connection string for its whole life; everything else is rebuilt on
    /// every call. Every catch block rethrows a new plain Exception that carries only the original
    /// message, so callers lose the original exception type and its inner details.
    /// </summary>
    public class DataAccess : IDataAccess
    {
        /// <summary>
        /// Provider name read from configuration; it is used only to build the connection-string
        /// key in the constructor.
        /// </summary>
        string currentProvider;
        /// <summary>
        /// Connection string after Util.DecryptString. Every method creates its connection from
        /// this value.
        /// </summary>
        string stringConnection;

        /// <summary>
        /// Each method assigns a new connection here and tests its State in finally. A later call
        /// replaces the instance, so the field only means something during one call.
        /// </summary>
        SqlConnection? sqlConnection;
        /// <summary>
        /// Set only by GerarRelatorioDownload and reset to null in its finally. Its catch block
        /// uses the null to tell whether a transaction was ever started.
        /// </summary>
        SqlTransaction? sqlTransaction;
        SqlCommand? sqlCommand;
        SqlDataReader? sqlDataReader;
        /// <summary>
        /// Scratch slot: each parameter is built here, added to the current command, and then the
        /// slot is overwritten by the next parameter.
        /// </summary>
        SqlParameter? sqlParameter;

        /// <summary>
        /// Builds the configuration key from the provider name. With CURRENT_PROVIDER set to SQL,
        /// the connection string comes from ConectionStrings:SQL_DATABASE. Whatever DecryptString
        /// returns is used unchanged as the connection string.
        /// </summary>
        public DataAccess(IConfiguration configuration_)
        {
            currentProvider = configuration_.GetSection("AppSettings:CURRENT_PROVIDER").Value;
            stringConnection = Util.DecryptString(configuration_.GetSection("ConectionStrings:" + currentProvider + "_DATABASE").Value);
        }

        /// <summary>
        /// Looks up one control row by IdControleRelatorio through a stored procedure. Returns null
        /// when the procedure yields no rows; otherwise it maps only the first row and ignores any
        /// others.
        /// </summary>
        public async Task<RelatorioEquals> VerificarRelatorio(RelatorioEquals relatorioEquals_)
        {
            RelatorioEquals objRelatorioEquals = null;
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("dbo.LX_VERIFICAR_CTB_CONTROLE_RELATORIO_EQUALS");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlParameter = new SqlParameter("@ID_CONTROLE_RELATORIO", relatorioEquals_.IdControleRelatorio);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlDataReader = await sqlCommand.ExecuteReaderAsync();

                if (sqlDataReader.HasRows)
                {
                    objRelatorioEquals = new RelatorioEquals();
                    // HasRows is true here, so this Read lands on the first row. Its return value
                    // is not checked.
                    sqlDataReader.Read();
                    StatusGeracao statusGeracao;
                    // A STATUS_GERACAO of "0" is parsed as "1". Any other text is parsed as it
                    // stands. Enum.TryParse accepts a number that is not a named member, and
                    // DescStatusGeracao then shows that number. If parsing fails, statusGeracao
                    // stays at its default value of 0.
                    Enum.TryParse(Convert.ToString(sqlDataReader["STATUS_GERACAO"]).Equals("0") ? "1" : Convert.ToString(sqlDataReader["STATUS_GERACAO"]), out statusGeracao);

                    objRelatorioEquals.IdControleRelatorio = Convert.ToInt64(sqlDataReader["ID_CONTROLE_RELATORIO"]);
                    objRelatorioEquals.IdRelatorio = Convert.ToInt64(sqlDataReader["ID_RELATORIO"]);
                    objRelatorioEquals.DataIni = Convert.ToDateTime(sqlDataReader["DATA_INI"]);
                    objRelatorioEquals.DataFim = Convert.ToDateTime(sqlDataReader["DATA_FIM"]);
                    // A NULL ID_GERACAO arrives as DBNull. It is detected by the value's type name
                    // and mapped to 0 instead of being passed to Convert.ToInt64. The other
                    // readers convert this column directly.
                    objRelatorioEquals.IdGeracao = sqlDataReader["ID_GERACAO"].GetType().Name.Equals("DBNull") ? 0L : Convert.ToInt64(sqlDataReader["ID_GERACAO"]);
                    // The enum value is cast to short for the stored status code.
                    // DescStatusGeracao keeps the enum name, or the digits when the value has no
                    // name.
                    objRelatorioEquals.StatusGeracao = (short)statusGeracao;
                    objRelatorioEquals.DescStatusGeracao = statusGeracao.ToString();
                    objRelatorioEquals.QuantidadePaginas = Convert.ToInt32(sqlDataReader["QUANTIDADE_PAGINAS"]);
                    objRelatorioEquals.IdGeracaoExcluido = Convert.ToBoolean(sqlDataReader["ID_GERACAO_EXCLUIDO"]);

                }

                return objRelatorioEquals;
            }
            catch (Exception ex)
            {
                // Only the message survives here. The finally block still closes the connection
                // before the new exception leaves the method.
                throw new Exception(ex.Message);
            }
            finally
            {
                // Runs whether the method returns or throws. Only an open connection is closed.
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }

        /// <summary>
        /// Creates a control row through a stored procedure and returns the same object it was
        /// given, with IdControleRelatorio filled from the procedure's output parameter. The other
        /// fields are sent as they are.
        /// </summary>
        public async Task<RelatorioEquals> GerarRelatorio(RelatorioEquals relatorioEquals_)
        {
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("dbo.LX_GERAR_CTB_CONTROLE_RELATORIO_EQUALS");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.StoredProcedure;
                // Output parameter with no input value. Its BigInt type must be declared up front
                // because SqlClient cannot infer a type from a missing value.
                sqlParameter = new SqlParameter("@ID_CONTROLE_RELATORIO", SqlDbType.BigInt);
                sqlParameter.Direction = ParameterDirection.Output;
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@ID_RELATORIO", relatorioEquals_.IdRelatorio);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@DATA_INI", relatorioEquals_.DataIni);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@DATA_FIM", relatorioEquals_.DataFim);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@ID_GERACAO", relatorioEquals_.IdGeracao);
                sqlCommand.Parameters.Add(sqlParameter);
                // StatusGeracao is a short, so SqlClient infers a smallint parameter.
                sqlParameter = new SqlParameter("@STATUS_GERACAO", relatorioEquals_.StatusGeracao);
                sqlCommand.Parameters.Add(sqlParameter);
                // Any scalar the procedure returns is ignored. The new id comes only from the
                // output parameter.
                await sqlCommand.ExecuteScalarAsync();
                // Output parameters are filled only after the procedure has run, so this read must
                // come after the execute call. If the procedure leaves the value NULL,
                // Convert.ToInt64 fails on DBNull.
                relatorioEquals_.IdControleRelatorio = Convert.ToInt64(sqlCommand.Parameters["@ID_CONTROLE_RELATORIO"].Value);

                return relatorioEquals_;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }

        /// <summary>
        /// Updates generation id, status and IdGrupoEquals for one control row. The method returns
        /// true or throws, because the false assigned in catch is followed by a throw.
        /// </summary>
        public async Task<bool> AlterarRelatorio(RelatorioEquals relatorioEquals_)
        {
            bool _ret = true;
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("dbo.LX_ALTERAR_CTB_CONTROLE_RELATORIO");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlParameter = new SqlParameter("@ID_CONTROLE_RELATORIO", relatorioEquals_.IdControleRelatorio);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@ID_GERACAO", relatorioEquals_.IdGeracao);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@STATUS_GERACAO", relatorioEquals_.StatusGeracao);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@ID_GRUPO_EQUALS", relatorioEquals_.IdGrupoEquals);
                sqlCommand.Parameters.Add(sqlParameter);
                // Any result the procedure returns is not read. Nothing checks whether a row
                // matched IdControleRelatorio.
                await sqlCommand.ExecuteScalarAsync();

                return _ret;
            }
            catch (Exception ex)
            {
                _ret = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }

        /// <summary>
        /// Passes a generation id together with a fixed status code 5 to a deletion procedure. The
        /// method returns true or throws.
        /// </summary>
        public async Task<bool> ExcluirRelatorio(long idGeracao)
        {
            bool _ret = true;
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("dbo.LX_EXCLUIR_CTB_CONTROLE_RELATORIO_EQUALS");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlParameter = new SqlParameter("@ID_GERACAO", idGeracao);
                sqlCommand.Parameters.Add(sqlParameter);
                // The literal is cast to short so the parameter is typed smallint, like the status
                // parameters built from RelatorioEquals.StatusGeracao.
                sqlParameter = new SqlParameter("@STATUS_GERACAO", (short)5);
                sqlCommand.Parameters.Add(sqlParameter);
                // The affected-row count is discarded, so an idGeracao that matches nothing still
                // gives true.
                await sqlCommand.ExecuteNonQueryAsync();

                return _ret;
            }
            catch (Exception ex)
            {
                _ret = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }

        /// <summary>
        /// Looks up one control row by generation id. It maps the same columns as
        /// VerificarRelatorio, plus OBS. Returns null when there are no rows.
        /// </summary>
        public async Task<RelatorioEquals> VerificarStatusRelatorio(long idGeracao)
        {
            RelatorioEquals objRelatorioEquals = null;
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("dbo.LX_VERIFICAR_CTB_CONTROLE_RELATORIO_EQUALS_ID_GERACAO");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlParameter = new SqlParameter("@ID_GERACAO", idGeracao);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlDataReader = await sqlCommand.ExecuteReaderAsync();

                if (sqlDataReader.HasRows)
                {
                    objRelatorioEquals = new RelatorioEquals();
                    sqlDataReader.Read();
                    StatusGeracao statusGeracao;
                    // Unlike VerificarRelatorio, "0" is not turned into "1"; the text is parsed
                    // directly.
                    Enum.TryParse(Convert.ToString(sqlDataReader["STATUS_GERACAO"]), out statusGeracao);

                    objRelatorioEquals.IdControleRelatorio = Convert.ToInt64(sqlDataReader["ID_CONTROLE_RELATORIO"]);
                    objRelatorioEquals.IdRelatorio = Convert.ToInt64(sqlDataReader["ID_RELATORIO"]);
                    objRelatorioEquals.DataIni = Convert.ToDateTime(sqlDataReader["DATA_INI"]);
                    objRelatorioEquals.DataFim = Convert.ToDateTime(sqlDataReader["DATA_FIM"]);
                    // Converted with no DBNull check, so a NULL ID_GERACAO here makes
                    // Convert.ToInt64 throw. The catch then rethrows.
                    objRelatorioEquals.IdGeracao = Convert.ToInt64(sqlDataReader["ID_GERACAO"]);
                    objRelatorioEquals.StatusGeracao = (short)statusGeracao;
                    objRelatorioEquals.DescStatusGeracao = statusGeracao.ToString();
                    objRelatorioEquals.QuantidadePaginas = Convert.ToInt32(sqlDataReader["QUANTIDADE_PAGINAS"]);
                    objRelatorioEquals.IdGeracaoExcluido = Convert.ToBoolean(sqlDataReader["ID_GERACAO_EXCLUIDO"]);
                    // A NULL OBS is DBNull and becomes null.
                    objRelatorioEquals.Obs = sqlDataReader["OBS"] as String;
                }

                return objRelatorioEquals;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }

        /// <summary>
        /// Lists the control rows chosen by the status procedure. Returns null, not an empty list,
        /// when there are no rows, so callers must null-check before iterating.
        /// </summary>
        public async Task<List<RelatorioEquals>> VerificarStatusRelatorio()
        {
            RelatorioEquals objRelatorioEquals = null;
            List<RelatorioEquals> lstRelatorioEquals = null;

            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("dbo.LX_VERIFICAR_CTB_CONTROLE_RELATORIO_EQUALS_STATUS_GERACAO");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlDataReader = await sqlCommand.ExecuteReaderAsync();

                if (sqlDataReader.HasRows)
                {
                    // The list is created only after HasRows is true. This is why the no-rows case
                    // returns null.
                    lstRelatorioEquals = new List<RelatorioEquals>();

                    // Each Read moves to the next row. One fresh RelatorioEquals is created per
                    // row, so no two list entries share an object.
                    while (sqlDataReader.Read())
                    {
                        objRelatorioEquals = new RelatorioEquals();
                        StatusGeracao statusGeracao;
                        Enum.TryParse(Convert.ToString(sqlDataReader["STATUS_GERACAO"]), out statusGeracao);

                        objRelatorioEquals.IdControleRelatorio = Convert.ToInt64(sqlDataReader["ID_CONTROLE_RELATORIO"]);
                        objRelatorioEquals.IdRelatorio = Convert.ToInt64(sqlDataReader["ID_RELATORIO"]);
                        objRelatorioEquals.DataIni = Convert.ToDateTime(sqlDataReader["DATA_INI"]);
                        objRelatorioEquals.DataFim = Convert.ToDateTime(sqlDataReader["DATA_FIM"]);
                        objRelatorioEquals.IdGeracao = Convert.ToInt64(sqlDataReader["ID_GERACAO"]);
                        objRelatorioEquals.StatusGeracao = (short)statusGeracao;
                        objRelatorioEquals.DescStatusGeracao = statusGeracao.ToString();
                        objRelatorioEquals.QuantidadePaginas = Convert.ToInt32(sqlDataReader["QUANTIDADE_PAGINAS"]);
                        objRelatorioEquals.IdGeracaoExcluido = Convert.ToBoolean(sqlDataReader["ID_GERACAO_EXCLUIDO"]);

                        lstRelatorioEquals.Add(objRelatorioEquals);
                    }

                }

                return lstRelatorioEquals;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }

        /// <summary>
        /// Sends generation id, status, page count and Obs to the status-update procedure. The
        /// return value comes after finally, so true is returned only after the connection is
        /// closed.
        /// </summary>
        public async Task<bool> AlterarStatusRelatorio(RelatorioEquals relatorioEquals_)
        {
            bool _ret = true;
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("dbo.LX_ALTERAR_CTB_CONTROLE_RELATORIO_EQUALS_STATUS_GERACAO");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlParameter = new SqlParameter("@ID_GERACAO", relatorioEquals_.IdGeracao);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@STATUS_GERACAO", relatorioEquals_.StatusGeracao);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@QUANTIDADE_PAGINAS", relatorioEquals_.QuantidadePaginas);
                sqlCommand.Parameters.Add(sqlParameter);
                // Obs is passed as it is, unlike AlterarObsRelatorio, which replaces a null Obs
                // with DBNull.Value.
                sqlParameter = new SqlParameter("@OBS", relatorioEquals_.Obs);
                sqlCommand.Parameters.Add(sqlParameter);
                await sqlCommand.ExecuteScalarAsync();
            }
            catch (Exception ex)
            {
                _ret = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }

            return _ret;
        }

        /// <summary>
        /// Same parameters and flow as AlterarStatusRelatorio, but it calls the procedure whose
        /// name ends in _ERRO.
        /// </summary>
        public async Task<bool> AlterarStatusRelatorioErro(RelatorioEquals relatorioEquals_)
        {
            bool _ret = true;
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("dbo.LX_ALTERAR_CTB_CONTROLE_RELATORIO_EQUALS_STATUS_GERACAO_ERRO");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlParameter = new SqlParameter("@ID_GERACAO", relatorioEquals_.IdGeracao);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@STATUS_GERACAO", relatorioEquals_.StatusGeracao);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@QUANTIDADE_PAGINAS", relatorioEquals_.QuantidadePaginas);
                sqlCommand.Parameters.Add(sqlParameter);
                sqlParameter = new SqlParameter("@OBS", relatorioEquals_.Obs);
                sqlCommand.Parameters.Add(sqlParameter);
                await sqlCommand.ExecuteScalarAsync();
            }
            catch (Exception ex)
            {
                _ret = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }

            return _ret;
        }

        /// <summary>
        /// Lists the control rows returned by the download procedure, mapped the same way as in
        /// VerificarStatusRelatorio(). Returns null when there are no rows.
        /// </summary>
        public async Task<List<RelatorioEquals>> VerificarStatusRelatorioDownload()
        {
            RelatorioEquals objRelatorioEquals = null;
            List<RelatorioEquals> lstRelatorioEquals = null;

            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("dbo.LX_VERIFICAR_CTB_CONTROLE_RELATORIO_EQUALS_DOWNLOAD");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlDataReader = await sqlCommand.ExecuteReaderAsync();

                if (sqlDataReader.HasRows)
                {
                    lstRelatorioEquals = new List<RelatorioEquals>();
                    while (sqlDataReader.Read())
                    {
                        objRelatorioEquals = new RelatorioEquals();
                        StatusGeracao statusGeracao;
                        // Status text is parsed without the "0" to "1" mapping that
                        // VerificarRelatorio applies.
                        Enum.TryParse(Convert.ToString(sqlDataReader["STATUS_GERACAO"]), out statusGeracao);

                        objRelatorioEquals.IdControleRelatorio = Convert.ToInt64(sqlDataReader["ID_CONTROLE_RELATORIO"]);
                        objRelatorioEquals.IdRelatorio = Convert.ToInt64(sqlDataReader["ID_RELATORIO"]);
                        objRelatorioEquals.DataIni = Convert.ToDateTime(sqlDataReader["DATA_INI"]);
                        objRelatorioEquals.DataFim = Convert.ToDateTime(sqlDataReader["DATA_FIM"]);
                        objRelatorioEquals.IdGeracao = Convert.ToInt64(sqlDataReader["ID_GERACAO"]);
                        objRelatorioEquals.StatusGeracao = (short)statusGeracao;
                        objRelatorioEquals.DescStatusGeracao = statusGeracao.ToString();
                        objRelatorioEquals.QuantidadePaginas = Convert.ToInt32(sqlDataReader["QUANTIDADE_PAGINAS"]);
                        objRelatorioEquals.IdGeracaoExcluido = Convert.ToBoolean(sqlDataReader["ID_GERACAO_EXCLUIDO"]);

                        lstRelatorioEquals.Add(objRelatorioEquals);
                    }

                }

                return lstRelatorioEquals;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }

        /// <summary>
        /// Inserts every registro of retornoEquals_ with one stored-procedure call per row, all
        /// inside a single transaction, so either all rows are kept or none. The method returns
        /// true or throws.
        /// </summary>
        public async Task<bool> GerarRelatorioDownload(RetornoEquals retornoEquals_)
        {
            bool _ret = true;
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                // The transaction must start before the command is built. The command is then
                // bound to it, because SqlClient rejects a command that does not use the
                // connection's pending transaction.
                sqlTransaction = sqlConnection.BeginTransaction();
                sqlCommand = new SqlCommand("dbo.LX_GERAR_CTB_CONTROLE_RELATORIO_EQUALS_DOWNLOAD");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.Transaction = sqlTransaction;
                sqlCommand.CommandType = CommandType.StoredProcedure;

                // The command object is reused for every row, and only its parameters are rebuilt.
                // An empty list runs no calls and commits an empty transaction.
                foreach (RetornoEquals.Registro registro in retornoEquals_.registros.registro)
                {
                    // Clears the previous row's parameters. Without this, every parameter name
                    // would be added again and the second call would fail on duplicates.
                    sqlCommand.Parameters.Clear();
                    sqlParameter = new SqlParameter("@ID_CONTROLE_RELATORIO", registro.ID_CONTROLE_RELATORIO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@NSR", registro.NSR);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@FILIACAO", registro.FILIACAO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@ESTABELECIMENTO", registro.ESTABELECIMENTO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@ESTABELECIMENTOERP", registro.ESTABELECIMENTOERP);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@IDADQUIRENTE", registro.IDADQUIRENTE);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@ADQUIRENTE", registro.ADQUIRENTE);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@IDMOVIMENTO", registro.IDMOVIMENTO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@MOVIMENTO", registro.MOVIMENTO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@DTMOVIMENTO", registro.DTMOVIMENTO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@LOTE", registro.LOTE);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@LOTEUNICO", registro.LOTEUNICO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@PARCELA", registro.PARCELA);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@BANCO", registro.BANCO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@AGENCIA", registro.AGENCIA);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@CONTA", registro.CONTA);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@SINAL", registro.SINAL);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@VLBRUTO", registro.VLBRUTO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@VLCOMISSAO", registro.VLCOMISSAO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@VLLIQUIDO", registro.VLLIQUIDO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@IDBANDEIRA", registro.IDBANDEIRA);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@BANDEIRA", registro.BANDEIRA);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@IDPRODUTO", registro.IDPRODUTO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@PRODUTO", registro.PRODUTO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@DTVENDA", registro.DTVENDA);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@HRVENDA", registro.HRVENDA);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@AUTORIZACAO", registro.AUTORIZACAO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@NSU", registro.NSU);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@TID", registro.TID);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@PEDIDOADQ", registro.PEDIDOADQ);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@CARTAO", registro.CARTAO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@TERMINAL", registro.TERMINAL);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@PARCELAS", registro.PARCELAS);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@VDA_STATUS", registro.VDA_STATUS);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@VDA_CONC", registro.VDA_CONC);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@DTVENCIMENTO", registro.DTVENCIMENTO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@CLIENTE_CODIGO", registro.CLIENTE_CODIGO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@CLIENTE_NOME", registro.CLIENTE_NOME);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@IDUNICOERP", registro.IDUNICOERP);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@IDUNICONEGOCIO", registro.IDUNICONEGOCIO);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@SINALDIFERENCA", registro.SINALDIFERENCA);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@VLDIFERENCA", registro.VLDIFERENCA);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@MOTIVOANULA", registro.MOTIVOANULA);
                    sqlCommand.Parameters.Add(sqlParameter);
                    sqlParameter = new SqlParameter("@IDMOVFINAN", registro.IDMOVFINAN);
                    sqlCommand.Parameters.Add(sqlParameter);

                    // Any scalar result is ignored. The row count per call is not checked.
                    await sqlCommand.ExecuteScalarAsync();
                }

                // Reached only after every row succeeded. A failure on any row skips this line and
                // goes to the rollback in catch.
                sqlTransaction.Commit();

            }
            catch (Exception ex)
            {
                _ret = false;
                // Undoes every row inserted so far. If Open or BeginTransaction failed, there is
                // no transaction to roll back.
                sqlTransaction?.Rollback();
                throw new Exception(ex.Message);
            }
            finally
            {
                // Reset so that a later call that fails before BeginTransaction sees null in its
                // catch, instead of the transaction from this call.
                sqlTransaction = null;

                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }

            return _ret;
        }

        /// <summary>
        /// Synchronous bulk insert of every registro into CTB_CONTROLE_RELATORIO_EQUALS_DOWNLOAD,
        /// without a transaction. Unlike GerarRelatorioDownload, no stored procedure runs for each
        /// row.
        /// </summary>
        public bool GravarRelatorioDownload(RetornoEquals retornoEquals_)
        {
            bool _ret = true;
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();

                // Monta objeto de DataTable com o objeto de registro
                var dtRegistro = ConvertRegistroToTable(retornoEquals_.registros.registro);

                // Realiza o insert
                using (SqlBulkCopy copy = new SqlBulkCopy(sqlConnection))
                {
                    // No ColumnMappings are set, so SqlBulkCopy matches DataTable columns to table
                    // columns by position. The order of Registro's properties must therefore line
                    // up with the table's column order.
                    copy.DestinationTableName = "CTB_CONTROLE_RELATORIO_EQUALS_DOWNLOAD";
                    // All rows go in one WriteToServer call. The table built by
                    // ConvertRegistroToTable holds only string columns, so the server must convert
                    // each value to its column type.
                    copy.WriteToServer(dtRegistro);
                }
            }
            catch (Exception ex)
            {
                _ret = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }

            return _ret;
        }

        /// <summary>
        /// Does not run the conciliation itself. It inserts a row into LX_PROCESSO_LOG whose
        /// COMANDO text names the procedure and the control id, so whatever reads that table can
        /// run it later.
        /// </summary>
        public async Task<bool> IncluiJobAcertoDownload(RelatorioEquals relatorioEquals_)
        {
            bool _ret = true;
            try
            {
                // For IdControleRelatorio 42 the text becomes "EXEC LX_CONCILIATION_EQUALS
                // @ID_CONTROLE_RELATORIO = 42". The id is a number, so only digits are added to
                // the text.
                string comando = "EXEC LX_CONCILIATION_EQUALS " +
                                        "@ID_CONTROLE_RELATORIO = " + relatorioEquals_.IdControleRelatorio;

                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("INSERT INTO LX_PROCESSO_LOG (STATUS, COMANDO, PROCESSO, ORIGEM, DATA_LOG) " +
                                                                    "VALUES(@param1, @param2, @param3, @param4, @param5)");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.Text;
                // The status column is written as 0. AddWithValue infers an int parameter from the
                // literal.
                sqlCommand.Parameters.AddWithValue("@param1", 0);
                sqlCommand.Parameters.AddWithValue("@param2", comando);
                sqlCommand.Parameters.AddWithValue("@param3", "LX_CONCILIATION_EQUALS");
                sqlCommand.Parameters.AddWithValue("@param4", "INTEGRAÇÃO EQUALS");
                // DATA_LOG is taken from the application server's local clock, not from the
                // database server.
                sqlCommand.Parameters.AddWithValue("@param5", DateTime.Now);
                await sqlCommand.ExecuteNonQueryAsync();

                return _ret;
            }
            catch (Exception ex)
            {
                _ret = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }

        /// <summary>
        /// Reads VALOR_ATUAL for the parameter EQUALS_ID_RELATORIO_VEN. Returns an empty string
        /// when the parameter row does not exist.
        /// </summary>
        public async Task<string> BuscaParametroRelatorioVenda()
        {
            string _ret = string.Empty;
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand("SELECT VALOR_ATUAL FROM PARAMETROS WHERE PARAMETRO = 'EQUALS_ID_RELATORIO_VEN'");
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.Text;
                // A local reader that hides the sqlDataReader field. The field is left unchanged
                // by this method.
                SqlDataReader sqlDataReader = await sqlCommand.ExecuteReaderAsync();

                // If several rows match, each one overwrites _ret, so the last row read wins.
                while (sqlDataReader.Read())
                {
                    // GetString requires a non-NULL character column. A NULL or non-string
                    // VALOR_ATUAL throws, and the catch rethrows it.
                    _ret = sqlDataReader.GetString(0);
                }

                return _ret;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }

        // Criar DataTable a partir do objeto de Registro
        private DataTable ConvertRegistroToTable(List<RetornoEquals.Registro> objRegistroList_)
        {
            // Builds a DataTable with one column per public property of Registro, named after the
            // property, in the order TypeDescriptor lists them. An empty list gives the columns
            // and no rows.
            DataTable dataTable = new DataTable();
            var Props = System.ComponentModel.TypeDescriptor.GetProperties(typeof(RetornoEquals.Registro));
            for (int i = 0; i < Props.Count; i++)
            {
                // Configurar as colunas
                dataTable.Columns.Add(Props[i].Name);
            }
            // One buffer is reused for every row. Rows.Add copies the values into the new row, so
            // refilling the buffer does not change rows already added.
            object[] values = new object[Props.Count];
            foreach (RetornoEquals.Registro item in objRegistroList_)
            {
                for (int i = 0; i < values.Length; i++)
                {
                   
                    // Reads the property through its PropertyDescriptor, matched by index to the
                    // column created for it above.
                    values[i] = Props[i].GetValue(item);
                }
                dataTable.Rows.Add(values);
            }

            return dataTable;
        }

        /// <summary>
        /// Sets OBS on the control row with the given IdControleRelatorio. An id that matches no
        /// row changes nothing and still returns true.
        /// </summary>
        public async Task<bool> AlterarObsRelatorio(RelatorioEquals relatorioEquals_)
        {
            string cmm =
                @"  UPDATE 
                                    CTB_CONTROLE_RELATORIO_EQUALS
                                SET 
                                    OBS = @Obs
                                WHERE 
                                    ID_CONTROLE_RELATORIO = @IdControleRelatorio";

            bool _ret = true;
            try
            {
                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand(cmm);
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.Text;
                // A null Obs is sent as DBNull so the statement writes NULL.
                sqlCommand.Parameters.AddWithValue("@Obs", (object?)relatorioEquals_.Obs ?? DBNull.Value);
                sqlCommand.Parameters.AddWithValue("@IdControleRelatorio", relatorioEquals_.IdControleRelatorio);
                await sqlCommand.ExecuteNonQueryAsync();

                return _ret;
            }
            catch (Exception ex)
            {
                _ret = false;
                throw new Exception(ex.Message);
            }
            finally
            {
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }

        /// <summary>
        /// Inserts one row into CTB_CHEQUE_CARTAO_EQUALS_LOG. Returns nothing on success and throws
        /// a plain Exception on failure.
        /// </summary>
        public async Task InserirLog(CtbChequeCartaoEqualsLog log)
        {
            try
            {
                string cmm =
                 @"  INSERT INTO CTB_CHEQUE_CARTAO_EQUALS_LOG 
                                    (ID_CARTAO, ID_CABECALHO, ID_CONTROLE_RELATORIO, COD_FILIAL, DATA_LOG, ERRO)
                                    VALUES
                                    (@IdCartao, @IdCabecalho, @IdControleRelatorio, @CodFilial, @DataLog, @Erro)";

                sqlConnection = new SqlConnection(stringConnection);
                sqlConnection.Open();
                sqlCommand = new SqlCommand(cmm);
                sqlCommand.Connection = sqlConnection;
                sqlCommand.CommandType = CommandType.Text;
                // The four optional ids are sent as DBNull when null, so the INSERT writes NULL
                // instead of AddWithValue leaving the parameter without a value.
                sqlCommand.Parameters.AddWithValue("@IdCartao", (object?)log.IdCartao ?? DBNull.Value);
                sqlCommand.Parameters.AddWithValue("@IdCabecalho", (object?)log.IdCabecalho ?? DBNull.Value);
                sqlCommand.Parameters.AddWithValue("@IdControleRelatorio", (object?)log.IdControleRelatorio ?? DBNull.Value);
                sqlCommand.Parameters.AddWithValue("@CodFilial", (object?)log.CodFilial ?? DBNull.Value);
                // DataLog and Erro are passed as they are, without the DBNull mapping used for the
                // optional ids above.
                sqlCommand.Parameters.AddWithValue("@DataLog", log.DataLog);
                sqlCommand.Parameters.AddWithValue("@Erro", log.Erro);
                
                await sqlCommand.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                // The same close-if-open cleanup as every other method. No reader or transaction
                // is involved here.
                if (sqlConnection.State == ConnectionState.Open)
                    sqlConnection.Close();
            }
        }
    }
}
