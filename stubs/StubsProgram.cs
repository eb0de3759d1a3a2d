// Starts both stand-ins in one process: SQL Server (TDS on 127.0.0.1:14330) with the ERP database
// seeded from seed.sql, and the Equals API (HTTP on 127.0.0.1:5081).
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace Beltaro.Erp.Stubs
{
    public static class StubsProgram
    {
        public static void Main() => Start().WaitForShutdown();

        public static WebApplication Start()
        {
            string folder = AppContext.BaseDirectory;
            TdsServer.Start(new ErpDatabase(File.ReadAllText(Path.Combine(folder, "seed.sql"))), 14330);
            WebApplication equals = EqualsStandIn.Build("http://127.0.0.1:5081", File.ReadAllText(Path.Combine(folder, "estabelecimentos.json")));
            equals.Start();
            return equals;
        }
    }
}
