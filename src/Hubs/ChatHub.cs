/*
 * SignalR hub that headsets and the GoKart client connect to. Connection lifetime, battery levels,
 * status changes and installations are forwarded to IMdmDeviceService, keyed by the caller's
 * connection id. Commands and app launches go the other way: the target headset's serial number is
 * turned into its connection id through the same service, and the message is sent to that one
 * client. RegisterGoKartId stores the caller's connection id on the shared service.
 */
using Microsoft.AspNetCore.SignalR;
using Mdm.Models;
using Microsoft.EntityFrameworkCore;
using Mdm.DatabaseProvider.Data;
using Mdm.Dto;
using GoKart.Services;


namespace GoKart.Hubs
{
    public class ChatHub : Hub
    {
        private readonly IMdmDeviceService mdmDeviceService;
        private readonly IFileService fileService;

        public ChatHub(IMdmDeviceService mdmDeviceService, IFileService fileService)
        {
            this.fileService = fileService;
            this.mdmDeviceService = mdmDeviceService;
        }

        public override async Task OnConnectedAsync()
        {
            // The service is told about the connection before base handling, so the connection id
            // is known to it before any later hub call.
            await mdmDeviceService.OnConnectedAsync(Context.ConnectionId);
            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception? ex)
        {
            await mdmDeviceService.OnDisconnectedAsync(Context.ConnectionId);
            await base.OnDisconnectedAsync(ex);
        }

        public async Task OnBatteryLevelChange(string batteryLevel)
        {
            // int.Parse throws on text that is not a whole number, e.g. "85%", which fails this
            // hub invocation for the caller.
            await mdmDeviceService.OnBatteryLevelChange(Context.ConnectionId, int.Parse(batteryLevel));
        }

        public Task OnDeviceStatusChange(string statusChange)
        {
            // Only the exact, case-sensitive strings "Installing" and "Streaming" are accepted.
            switch (statusChange)
            {
                case "Installing": this.mdmDeviceService.ChangeDeviceStatus(Context.ConnectionId, DeviceStatusEnum.Installing); return Task.CompletedTask;
                case "Streaming": this.mdmDeviceService.ChangeDeviceStatus(Context.ConnectionId, DeviceStatusEnum.Streaming); return Task.CompletedTask;
                // Returning a faulted task reports the error back to the invoking client instead
                // of ignoring it.
                default: Console.WriteLine("[SignalRHub]: invalid status change: " + statusChange); return Task.FromException(new Exception("[SignalRHub]: invalid status change: " + statusChange));
            }
        }

        public Task SendMessage(string user, string message)
        {
            return Clients.All.SendAsync("ReceiveMessage", user, message);
        }

        public async Task RunCommandOnHeadset(string command, string serialNo)
        {
            var connectionId = mdmDeviceService.GetConnectionId(serialNo);
            // An unknown serial number or a null command ends the call without sending anything or
            // telling the caller.
            if (command is null || connectionId is null) { return; }
            await Clients.Client(connectionId)
                    .SendAsync("ExecuteCommand", command);
        }

        public async Task<bool> RunAppOnHeadset(string packageId, string serialNo)
        {
            var connectionId = mdmDeviceService.GetConnectionId(serialNo);
            if (connectionId is null) { return false; }
            // InvokeAsync waits for the headset's LaunchPackage handler to return a bool. The
            // token comes from a new source that nothing cancels, so the wait ends only when the
            // client answers or the invocation fails.
            return await Clients.Client(connectionId).InvokeAsync<bool>("LaunchPackage", packageId, new CancellationTokenSource().Token);
        }

        public async Task<List<bool>> RunAppOnHeadsets(string packageId, List<string> serialNos)
        {
            var connectionIds = new List<string>();

            foreach (var serialNo in serialNos)
            {
                // A serial number with no known connection still adds an entry (null), which keeps
                // positions aligned with serialNos.
                connectionIds.Add(mdmDeviceService.GetConnectionId(serialNo));

            }
            var tasks = new List<Task<bool>>();

            foreach (var connection in connectionIds)
            {
                tasks.Add(Task.Run(async () =>
                {
                    if (connection is null) { return false; }
                    return await Clients.Client(connection).InvokeAsync<bool>("LaunchPackage", packageId, new CancellationTokenSource().Token);
                }));
            }

            // Launches run concurrently. WhenAll returns results in the order the tasks were
            // added, so result i belongs to serialNos[i], and a null connection gives false.
            var results = await Task.WhenAll(tasks);

            return results.ToList();
        }

        public async Task RegisterInstallation(Guid appId)
        {
            // An empty Guid means no application id was sent, so nothing is recorded.
            if (appId == Guid.Empty)
            {
                Console.WriteLine("No file ID provided, installation is not registered!");
                return;
            }
            this.mdmDeviceService.RegisterInstallation(Context.ConnectionId, appId);
        }
        public async Task GetFile(Guid fileId)
        {
        }

        public Task RegisterGoKartId()
        {
            // Only one id is kept, so each call replaces the previous one and the last client to
            // register wins.
            mdmDeviceService.GoKartConnectionId = Context.ConnectionId;

            return Task.CompletedTask;
        }
    }
}
