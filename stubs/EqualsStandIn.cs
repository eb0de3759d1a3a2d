// Stand-in for the provider Equals' HTTP API (not the real service): POST and DELETE /relatorios and
// GET /estabelecimentos, checking what it receives and keeping the requested reports in memory.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Beltaro.Erp.Stubs
{
    public static class EqualsStandIn
    {
        public static WebApplication Build(string url, string estabelecimentosJson)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            var estabelecimentos = JsonDocument.Parse(estabelecimentosJson).RootElement.GetProperty("estabelecimentos").EnumerateArray().ToList();
            var relatorios = new ConcurrentDictionary<long, JsonNode>();
            long nextId = 0;

            app.MapPost("/relatorios", async (HttpRequest request) =>
            {
                if (!request.Headers.ContainsKey("Authorization")) return Results.Unauthorized();
                JsonNode? body;
                try { body = await JsonNode.ParseAsync(request.Body); }
                catch (JsonException) { return Results.BadRequest(new { message = "JSON inválido" }); }
                foreach (string field in new[] { "dataMovimentacaoInicial", "dataMovimentacaoFinal" })
                    if (!DateTime.TryParseExact(body?[field]?.ToString(), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                        return Results.BadRequest(new { message = field + " inválida, esperado dd/MM/yyyy" });
                foreach (JsonNode? id in body?["filtroEstabelecimentos"]?.AsArray() ?? new JsonArray())
                    if (!estabelecimentos.Any(e => e.GetProperty("id").ToString() == id?.ToString()))
                        return Results.BadRequest(new { message = "Estabelecimento não encontrado: " + id });
                long newId = Interlocked.Increment(ref nextId);
                relatorios[newId] = body!;
                return Results.Created("/relatorios/" + newId, new { id = newId });
            });
            app.MapDelete("/relatorios/{id}", (long id) => relatorios.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
            app.MapGet("/estabelecimentos", (int pageSize) => Results.Json(new { estabelecimentos = estabelecimentos.Take(pageSize) }));
            return app;
        }
    }
}
