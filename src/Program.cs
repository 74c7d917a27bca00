/*
 * Starts a generic host that runs as a Windows service named EvmeRia and hosts a single Worker,
 * which does all the folder polling; Run blocks until the host shuts down.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace EvmeRia
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            var host = Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = "EvmeRia";
                })
                .ConfigureServices(services =>
                {
                    services.AddHostedService<Worker>();
                })
                .Build();

            host.Run();
        }
    }
}
