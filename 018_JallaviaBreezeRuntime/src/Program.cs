using Jallavia.Breeze.Api.Settings;
using NLog;

namespace Jallavia.Breeze.Runtime;

public static class Program
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Starts the runtime on the workspace given as the first argument that is an existing folder or
    /// not a switch (such as the host's /SERVICE), else on the workspace that BreezeSettings names,
    /// and blocks until the token is cancelled.
    /// </summary>
    public static void Main(string[] args, CancellationToken token)
    {
        var folder = args.FirstOrDefault(arg => Directory.Exists(arg) || !arg.StartsWith('/') && !arg.StartsWith('-'))
                     ?? BreezeSettings.GetSettings()?.RootFolder
                     ?? throw new ArgumentException("No workspace: pass its folder as an argument or set it in the Breeze settings");
        var workspace = new WorkspacePath(Path.GetFullPath(folder));
        workspace.VerifyAndPrintWorkspacePath();

        using var runtime = new BreezeRuntime(workspace);
        runtime.Start();
        Logger.Info($"Runtime listening: commands on {runtime.Settings.CommandPort}, events on {runtime.Settings.EventPort}");
        token.WaitHandle.WaitOne();
        Logger.Info("Runtime stopping");
    }
}
