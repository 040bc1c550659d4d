/*
 * Hosts a JSON-RPC endpoint on standard input and output, with settings from the host defaults, an
 * optional JSON file and the command line.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PNConfigLib.MicroWin.MWPNProject;
using StreamJsonRpc;

namespace MWPNRunner
{
    class Program
    {
        static void Main(string[] args)
        {
            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
            RunnerArgs runnerArgs = new RunnerArgs();
            // Bound before the file is added, so the file cannot change ConfigFilePath.
            builder.Configuration.Bind(runnerArgs);
            builder.Configuration.AddJsonFile(runnerArgs.ConfigFilePath, true);
            // Added after the file, so command-line values override the file's, as later sources
            // win.
            builder.Configuration.AddCommandLine(args);
            // A console logger would mix text into standard output, which carries the RPC
            // messages.
            builder.Logging.ClearProviders();
            builder.Services.Configure<RunnerArgs>(builder.Configuration);
            builder.Services.AddSingleton(new JsonRpc(Console.OpenStandardOutput(), Console.OpenStandardInput()));
            builder.Services.AddSingleton<MWPNProject>();
            builder.Services.AddSingleton<ProgramApiProxy>();
            builder.Services.AddHostedService<JsonRpcService>();
            builder.Build().Run();
        }
    }
}
