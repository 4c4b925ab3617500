// Stand-in for the maker's Braroro.Elvovia.TC.Libs.Abstractions library: a background service with a timer.
using System;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public abstract class HostedServiceBase : BackgroundService, IHostedService
    {
        private Timer timer;
        private int running;

        /// <summary>
        /// Calls OnTimerElapsed on the schedule of the options; a tick that comes while the previous one runs is skipped.
        /// </summary>
        protected void StartTimer(TimerOptions options)
        {
            Logger.Info($"{this.GetType().Name} started, first tick in {options.DueTime}, then every {options.Period}");
            this.timer = new Timer(this.Tick, null, options.DueTime, options.Period);
        }

        protected abstract void OnTimerElapsed(object state);

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            this.timer?.Dispose();
            await base.StopAsync(cancellationToken);
        }

        private void Tick(object state)
        {
            if (Interlocked.Exchange(ref this.running, 1) == 1)
            {
                return;
            }

            try
            {
                this.OnTimerElapsed(state);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, this.GetType().Name);
            }
            finally
            {
                Interlocked.Exchange(ref this.running, 0);
            }
        }
    }
}
