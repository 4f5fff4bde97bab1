using Microsoft.Extensions.Hosting;

namespace Common.Scheduler
{
    /// <summary>
    /// A long-running service of the host: ExecuteAsync starts with the host and is cancelled when
    /// it stops.
    /// </summary>
    public abstract class HostedService : BackgroundService
    {
    }
}
