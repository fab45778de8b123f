/*
 * With --service as the first argument, it hosts Worker as the Windows service; otherwise the
 * installer action named by the arguments runs, and its result is the exit code.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace IxvoZo;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.FirstOrDefault() != "--service") return Installer.RunAction(args);
        Host.CreateDefaultBuilder()
            .UseWindowsService(o => o.ServiceName = Installer.ServiceName)
            .ConfigureServices(s => s.AddHostedService<Worker>())
            .Build().Run();
        return 0;
    }
}
