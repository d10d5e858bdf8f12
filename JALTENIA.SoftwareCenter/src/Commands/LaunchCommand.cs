/*
 * The "launch" command starts every registered hosted service, sets up the SpiderEye desktop app
 * (backend URL handler, tray icon, embedded "browser" content) and then blocks in its message loop
 * until the application exits. SoftwareCenterApp.ShowWindow decides whether a window opens at
 * start; otherwise only the tray icon is present. After the loop ends, the services are stopped
 * and then disposed, and the command returns 0. Any exception along the way is logged and becomes
 * exit code 1.
 */
using JALTENIA.SoftwareCenter.Services;
using Klukule.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SpiderEye;

namespace JALTENIA.SoftwareCenter.Commands;

[Command("launch", "Launches the update agent")]
internal class LaunchCommand(IServiceProvider serviceProvider, WindowProviderService windowProvider) : Command
{
    /// <summary>
    /// The method runs synchronously: each phase is blocked on with GetResult, so the returned task
    /// is already completed.
    /// </summary>
    public override Task<int> ExecuteAsync(ILogger logger)
    {
        try
        {
            var services = serviceProvider.GetServices<IHostedService>().ToList();
            // Startup waits until every service has started, so a failed start reaches the catch
            // below.
            Parallel.ForEachAsync(services, async (service, ct) =>
            {
                // The loop's own token is ignored and each StartAsync gets CancellationToken.None,
                // so startup cannot be cancelled from here.
                await service.StartAsync(CancellationToken.None);
            }).GetAwaiter().GetResult();

            SpiderEye.Application.AddGlobalHandler(serviceProvider.GetRequiredService<BackendUrlProvider>());
            windowProvider.RegisterTrayIcon();
            SpiderEye.Application.ContentProvider = new EmbeddedContentProvider("browser");
            // With this off, closing the window does not end Run, and the app stays alive in the
            // tray until Exit is chosen from the tray menu.
            SpiderEye.Application.ExitWithLastWindow = false;
            if (SoftwareCenterApp.ShowWindow)
            {
                SpiderEye.Application.Run(windowProvider.CreateOrFocusWindow(), "/index.html");
            } else
            {
                SpiderEye.Application.Run();
            }
            // Runs only after Run returns; every service has stopped before any is disposed, and
            // all are disposed before ExecuteAsync returns.
            Parallel.ForEachAsync(services, async (service, ct) =>
            {
                await service.StopAsync(CancellationToken.None);
            }).GetAwaiter().GetResult();
            Parallel.ForEachAsync(services, async (service, ct) =>
            {
                // A service implementing both interfaces gets both DisposeAsync and Dispose
                // called.
                if (service is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync();
                }

                if (service is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }).GetAwaiter().GetResult();
            return Task.FromResult(0);
        }
        catch(Exception ex)
        {
            logger.LogError(ex, "An error occurred while running the software center.");
            return Task.FromResult(1);
        }
    }
}
