// Stand-in for nopCommerce's task scheduler: runs each enabled schedule task every Seconds through the schedule task runner.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core.Infrastructure;
using Nop.Services.ScheduleTasks;

namespace Nop.Web.Host;

public class ScheduleTaskHostedService : BackgroundService
{
    private static readonly TimeSpan _tick = TimeSpan.FromSeconds(5);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    public ScheduleTaskHostedService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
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

            using var scope = _scopeFactory.CreateScope();
            using var engineScope = EngineContext.Current.UseScope(scope.ServiceProvider);
            var tasks = await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync();
            foreach (var task in tasks.Where(task => task.Enabled && task.Seconds > 0))
            {
                if ((task.LastStartUtc ?? _startedUtc).AddSeconds(task.Seconds) > DateTime.UtcNow)
                    continue;

                // a fresh scope per run, as nop's task thread does
                using var taskScope = _scopeFactory.CreateScope();
                using var taskEngineScope = EngineContext.Current.UseScope(taskScope.ServiceProvider);
                try
                {
                    await taskScope.ServiceProvider.GetRequiredService<IScheduleTaskRunner>().ExecuteAsync(task);
                }
                catch (Exception)
                {
                    // the runner logs failures; the scheduler keeps going
                }
            }
        }
    }
}
