/*
 * Runs the Breeze runtime as a Windows service through the .NET generic host. Main builds a host
 * whose configuration holds only the command-line arguments plus a SERVICE=true entry. It
 * registers the caller's arguments, with "/SERVICE" appended, as a singleton and adds the worker
 * as a hosted service. When the host starts the worker, the worker hands those arguments and the
 * start token to the runtime's entry point.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Jallavia.Breeze.Runtime;


namespace Jallavia.Breeze.Service
{
    public class BreezeRuntimeBackgroundWorker : BackgroundService
    {
        private BreezeService.CommandLineArgs c;
        public BreezeRuntimeBackgroundWorker(BreezeService.CommandLineArgs args)
        {
            c = args;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Finishes at once; the runtime is launched from StartAsync instead.
            await Task.CompletedTask;
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {

            // Runs before the base start, so ExecuteAsync is scheduled only after this call
            // returns.
            Runtime.Program.Main(c.Args, cancellationToken);
            return base.StartAsync(cancellationToken);
        }
    }

    public static class BreezeService
    {
        public static void Main(string[] args)
        {
            var host = CreateHostBuilder(args).Build();
            host.Run();
        }

        static IHostBuilder CreateHostBuilder(string[] args)
        {
            // Replaces any earlier contents of file.log in the application folder on each start.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "file.log"), "Starting\n");

            // The flag is appended after the caller's arguments for the engine. The command-line
            // provider would drop a last switch without a value, or take it as the value of a
            // caller's last switch, so the configuration gets it as its own key.
            string[] argsToPass = [.. args, "/SERVICE"];

            var cmdLineConf = new ConfigurationBuilder()
                .AddCommandLine(args)
                .AddInMemoryCollection(new Dictionary<string, string> { ["SERVICE"] = "true" })
                .SetBasePath(AppContext.BaseDirectory);

            var conf = cmdLineConf.Build();

            var builder = Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureAppConfiguration(builder =>
                {
                    // Removing the default builder's sources leaves the configuration built above
                    // as the only one.
                    builder.Sources.Clear();
                    builder.AddConfiguration(conf);
                })
                .ConfigureServices((_, services) =>
                {
                    services.AddSingleton(new CommandLineArgs { Args = argsToPass });
                    services.AddHostedService<BreezeRuntimeBackgroundWorker>();
                });

            return builder;
        }

        public class CommandLineArgs
        {
            public string[] Args { get; init; }
        }
    }
}
