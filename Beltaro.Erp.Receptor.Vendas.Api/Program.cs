/*
 * Hosts MVC controllers as a web API, giving each request scope its own DataAccess and RequestData
 * through dependency injection.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Beltaro.Erp.Receptor.Vendas.Infrastructure.Data;
using Beltaro.Erp.RequestApi;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddScoped<IDataAccess, DataAccess>();
builder.Services.AddScoped<IRequestData, RequestData>();

var app = builder.Build();
app.MapControllers();
app.Run();
