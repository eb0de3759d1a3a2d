/*
 * One xUnit collection fixture shared by both test classes. It starts the server from StubsProgram
 * and then hosts Program through WebApplicationFactory. It also offers DataAccess resolved from
 * the API's DI container, a helper that creates control rows, and raw SQL reads against the same
 * database the API uses. Dispose shuts down the API and then the server.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Beltaro.Erp.Receptor.Vendas.Entity;
using Beltaro.Erp.Receptor.Vendas.Infrastructure.Data;
using Beltaro.Erp.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Beltaro.Erp.Receptor.Vendas.Tests
{
    /// <summary>Starts the stand-ins and the API from Program with its own appsettings.json.</summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// Field initializers run in declaration order, so this server is started before the API
        /// factory is created.
        /// </summary>
        readonly WebApplication equals = StubsProgram.Start();
        public readonly WebApplicationFactory<Program> Api = new WebApplicationFactory<Program>();

        /// <summary>
        /// Each call opens a new DI scope and casts the resolved IDataAccess to the concrete
        /// DataAccess the tests call.
        /// </summary>
        public DataAccess DataAccess() => (DataAccess)Api.Services.CreateScope().ServiceProvider.GetRequiredService<IDataAccess>();

        /// <summary>A new control row through GerarRelatorio; with pages, AlterarStatusRelatorio sets them.</summary>
        public async Task<RelatorioEquals> NewRelatorio(long idGeracao = 0, int paginas = 0)
        {
            var relatorio = await DataAccess().GerarRelatorio(new RelatorioEquals { IdRelatorio = 1234, DataIni = new DateTime(2024, 5, 1), DataFim = new DateTime(2024, 5, 31), IdGeracao = idGeracao, StatusGeracao = 1 });
            // With paginas 0 the page count is left untouched, which is what the status tests
            // treat as a request without pages.
            if (paginas > 0)
            {
                relatorio.QuantidadePaginas = paginas;
                await DataAccess().AlterarStatusRelatorio(relatorio);
            }
            return relatorio;
        }

        /// <summary>Reads rows straight from the database; values go in as @p0, @p1, ...</summary>
        public List<object?[]> Rows(string sql, params object[] values)
        {
            // Uses the API's own configuration key, spelled as it stands, and decrypts it with
            // Util.DecryptString, so these reads see the API's database.
            using var connection = new SqlConnection(Util.DecryptString(Api.Services.GetRequiredService<IConfiguration>()["ConectionStrings:SQL_DATABASE"]!));
            connection.Open();
            using var command = new SqlCommand(sql, connection);
            // Values are bound by position as @p0, @p1 and so on. AddWithValue infers the SQL type
            // from the CLR type, which is why callers pass long literals such as 100004L.
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            using var reader = command.ExecuteReader();
            var rows = new List<object?[]>();
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                // GetValues fills the array in column order and gives SQL NULL as DBNull.Value,
                // which the tests compare against.
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        public void Dispose()
        {
            Api.Dispose();
            // Blocks until the server has stopped, since Dispose cannot be awaited.
            equals.StopAsync().Wait();
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}
