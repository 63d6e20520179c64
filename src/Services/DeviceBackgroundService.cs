/*
 * Hosted service that, every five seconds on its own thread, asks the device service to fill in
 * missing serials and then to synchronize apps. ExecuteAsync resolves that service from a scope it
 * keeps open, starts the worker, then only waits for cancellation and calls Stop, after which the
 * worker exits at its next loop check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GoKart.Services
{
    public class DeviceBackgroundService : BackgroundService
    {
        private readonly IServiceScopeFactory serviceScopeFactory;
        private IMdmDeviceService deviceService;
        private bool _IsRunning;
        private bool _isCheckingSerial = false;
        private bool _isSynchronizingApps = false;

        public DeviceBackgroundService(IServiceScopeFactory serviceScopeFactory)
        {
            this.serviceScopeFactory = serviceScopeFactory;
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The scope is kept for the life of the service so the resolved device service stays
            // alive, and disposed when the service stops.
            using var scope = serviceScopeFactory.CreateScope();
            deviceService = scope.ServiceProvider.GetService<IMdmDeviceService>();
            Start();

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(5000, stoppingToken);
                }
                catch (TaskCanceledException)
                {
                }
            }
            Stop();

        }

        public void Start()
        {
            if (!_IsRunning)
            {
                _IsRunning = true;
            }

            // A dedicated thread lets Thread.Sleep pace the loop without tying up the host's
            // ExecuteAsync.
            Thread thread = new Thread(Worker);
            thread.Start();
        }
        void Worker()
        {
            while (_IsRunning)
            {
                // Neither call is awaited; overlapping runs are refused by the device service's
                // own flags.
                if(!_isCheckingSerial) deviceService.UpdateMissingSerialNumbersFromClients();
                if(!_isSynchronizingApps) deviceService.SynchronizeApps();
                Thread.Sleep(5000);
            }
        }

        public void Stop()
        {
            _IsRunning = false;
        }
    }
}
