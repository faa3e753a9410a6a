// Stand-in for nopCommerce's task scheduler: runs each enabled schedule task every Seconds through the schedule task runner.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Infrastructure;
using Nop.Services.ScheduleTasks;

namespace Nop.Web.Host;

public class ScheduleTaskHostedService : BackgroundService
{
    private static readonly TimeSpan _tick = TimeSpan.FromSeconds(1);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _configuration;
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    public ScheduleTaskHostedService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
    {
        _scopeFactory = scopeFactory;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_configuration.GetValue("Host:SchedulerEnabled", true))
            return;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_tick, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                //the runner builds each task in its own scope
                using var scope = _scopeFactory.CreateScope();
                using var engineScope = EngineContext.Current.UseScope(scope.ServiceProvider);
                var taskRunner = scope.ServiceProvider.GetRequiredService<IScheduleTaskRunner>();
                foreach (var task in await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync())
                {
                    // Due tasks run in-process on a one-second poll; nop's scheduler gives each
                    // task its own timer and starts it with an HTTP request to the store.
                    if (task.Seconds > 0 && (task.LastStartUtc ?? _startedUtc).AddSeconds(task.Seconds) <= DateTime.UtcNow)
                        await taskRunner.ExecuteAsync(task);
                }
            }
            catch (Exception)
            {
                //the runner logs task failures; the scheduler keeps going
            }
        }
    }
}
