/*
 * Switches the process into R2 worker mode only when started with exactly "--r2-worker", a pipe
 * name and a session id. It loads the required appsettings.json, then serves the pipe until
 * RunAsync ends. Otherwise it returns false.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace Dramedor.R2API;

public static class R2WorkerRuntime
{
    public static bool IsWorker { get; private set; }

    public static async Task<bool> TryRunAsync(string[] args)
    {
        if (args.Length != 3 || args[0] != "--r2-worker") return false;
        IsWorker = true;

        IConfiguration configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", false)
            .Build();
        R2Options.Configure(configuration);

        await new R2WorkerServer(args[1], args[2]).RunAsync();
        return true;
    }
}
