/*
 * Bridges SignalR device clients, the device database and one dashboard connection. A client
 * enters clientSerials without a serial on connect. UpdateMissingSerialNumbersFromClients later
 * asks it for one and persists the pairing, and battery, status and app synchronization all rely
 * on that stored serial. SynchronizeApps sends each identified device its required packages and
 * requests files for the entries the device returns. Database change events are serialized and
 * forwarded to GoKartConnectionId, while RunAppOnDevice finds connections through the database
 * rather than the in-memory map.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using NuGet.Protocol;
using System.Text.Json;
using System.Text.Json.Serialization;
using GoKart.Hubs;
using Mdm.DatabaseProvider;
using Mdm.Dto;
using Mdm.Models;

namespace GoKart.Services
{
    public class DatabaseMdmDeviceService : IMdmDeviceService
    {
        private readonly IHubContext<ChatHub> hubContext;
        private readonly IFileService fileService;
        private readonly IDeviceControlDataProvider deviceControlDataProvider;
        private readonly IFileControlDataProvider fileControlDataProvider;
        
        /// <summary>
        /// Maps SignalR connection id to device serial; the value stays null until the client
        /// answers GetSerial, and the entry is removed on disconnect.
        /// </summary>
        private ConcurrentDictionary<string ,string> clientSerials = new();
        private readonly DatabaseChangesHandler _databaseChangesHandler;
        private readonly List<string> registeredSerialNo = new List<string>();
        /// <summary>
        /// Flags that make a second SynchronizeApps or serial lookup return at once while an
        /// earlier run is still awaiting clients.
        /// </summary>
        private bool _isSynchronizingApps = false;
        private bool _isCheckingSerial = false;

        public DatabaseMdmDeviceService(IDeviceControlDataProvider deviceControlDataProvider,
            IFileControlDataProvider fileControlDataProvider,
            IHubContext<ChatHub> hubContext,
            IFileService fileService, DatabaseChangesHandler databaseChangesHandler)
        {
            this.deviceControlDataProvider = deviceControlDataProvider;
            this.fileControlDataProvider = fileControlDataProvider;
            this.hubContext = hubContext;
            _databaseChangesHandler = databaseChangesHandler;
            this.fileService = fileService;
            registeredSerialNo = deviceControlDataProvider.GetAllSerialNo().Result;
            // Application and device events share one generic handler, so the dashboard gets the
            // same message shape for either entity type.
            _databaseChangesHandler.OnApplicationChange += OnStatusChange;
            _databaseChangesHandler.OnDeviceChange += OnStatusChange;
        }

        /// <summary>
        /// Sends the change to the dashboard as EntityAdded, EntityModified or EntityDeleted with
        /// the JSON and the type name; any other status sends nothing, and with no dashboard
        /// connection set the change is dropped.
        /// </summary>
        private void OnStatusChange<T>(object sender, DatabaseChangesHandler.ChangeEventArgs<T> e) 
        {
            if (GoKartConnectionId is null)
                return;
            // Preserve writes $id/$ref markers so entities whose navigation properties point back
            // at each other serialize instead of failing on a cycle.
            var stringEntity = JsonSerializer.Serialize(e.Entity, new JsonSerializerOptions()
            {
                ReferenceHandler = ReferenceHandler.Preserve,
            }); 
            switch (e.Status)
            {
                case DatabaseChangesHandler.DbChangeStatus.Created:
                    hubContext.Clients.Client(GoKartConnectionId).SendAsync("EntityAdded", stringEntity, e.TypeName);
                    break;
                case DatabaseChangesHandler.DbChangeStatus.Modified:
                    hubContext.Clients.Client(GoKartConnectionId).SendAsync("EntityModified", stringEntity, e.TypeName);
                    break;
                case DatabaseChangesHandler.DbChangeStatus.Deleted:
                    hubContext.Clients.Client(GoKartConnectionId).SendAsync("EntityDeleted", stringEntity, e.TypeName);
                    break;
            }
        }   
        

        /// <summary>
        /// Resolves the package name and the device's stored connection id, then sends a text
        /// command such as "Run app: com.example.app"; a device with no stored connection id gets
        /// nothing.
        /// </summary>
        public void RunAppOnDevice(string serial ,Guid applicationId)
        {
            var appName = fileControlDataProvider.GetApplicationPackageName(applicationId).Result;
            var connectionId = GetConnectionId(serial);
            if (connectionId is null) { return; }
            hubContext.Clients.Client(connectionId).SendAsync("ExecuteCommand", "Run app: " + appName,
                new CancellationTokenSource().Token);
        }

        /// <summary>
        /// Reads from the database, not clientSerials, so it finds devices whose pairing
        /// UpdateMissingSerialNumbersFromClients has persisted.
        /// </summary>
        public string GetConnectionId(string serial)
        {
            return deviceControlDataProvider.GetSignalRConnectionId(serial).Result;
        }

        public string GoKartConnectionId { get; set; }
        
        /// <summary>
        /// A connection id that connects twice keeps its first entry.
        /// </summary>
        public Task OnConnectedAsync (string connectionId)
        {
            clientSerials.TryAdd(connectionId, null);
            return Task.CompletedTask;
        }

        public Task OnDisconnectedAsync(string connectionId)
        {
            clientSerials.TryRemove(connectionId, out _);
            return deviceControlDataProvider.ClientDisconnected(connectionId);
        }

        public Task OnBatteryLevelChange(string connectionID, int batteryLevel)
        {   
            // The indexer throws KeyNotFoundException for a connection never added, and passes a
            // null serial if the client has not reported one yet; ChangeDeviceStatus looks up the
            // same way.
            return deviceControlDataProvider.AdjustBatteryLevel(clientSerials[connectionID], batteryLevel);
        }


        public Task ChangeDeviceStatus(string connectionID, DeviceStatusEnum deviceStatusEnum)
        {
            return deviceControlDataProvider.ChangeDeviceStatus(clientSerials[connectionID], deviceStatusEnum);
        }

        public async Task SynchronizeApps()
        {
            if (_isSynchronizingApps)
            {
                return;
            }
            _isSynchronizingApps = true;
            // Snapshot of connections that already have a serial; clients still awaiting GetSerial
            // wait for a later run.
            var registeredDevices = clientSerials.Where(a => a.Key != null && a.Value != null).ToList();
            foreach (var onlineDevice in registeredDevices)
            {
            try
            {
                var databasePackageList = await deviceControlDataProvider.GetRequiredPackages(onlineDevice.Value);
                var packagePayload = new List<PackageDto>();
                if (databasePackageList is null) continue;

                foreach (var databasePackage in databasePackageList)
                {
                    // Replace drops every ".apk" occurrence, so "com.demo.apk" becomes "com.demo";
                    // the lookup below strips names the same way so returned entries can be
                    // matched.
                    packagePayload.Add(new PackageDto()
                        {
                            PackageName = databasePackage.ApkPackageName.Replace(".apk", ""),
                            VersionNo = databasePackage.ApplicationFile.Version
                        }
                    );
                }

                if (packagePayload.Count() == 0) continue;
                var jsonPayload = packagePayload.ToJson();
                // The device replies with a package list, and each returned entry gets a
                // RequestFile carrying only the file id.
                var updatePackageList = await hubContext.Clients.Client(onlineDevice.Key)
                    .InvokeAsync<List<PackageDto>>("SyncAllPackages", jsonPayload, new CancellationTokenSource().Token);
                foreach (var package in updatePackageList)
                {
                    // First throws if the device returns a name absent from the database list; the
                    // catch then ends this device's pass and the loop moves to the next device.
                    var fileId = databasePackageList.First(a => a.ApkPackageName.Replace(".apk", "") == package.PackageName).ApplicationFile.File.Id;
                    await hubContext.Clients.Client(onlineDevice.Key).SendAsync("RequestFile", fileId, new CancellationTokenSource().Token);
                }
            }
            catch (Exception e) { }
            }
            _isSynchronizingApps = false;
        }


        public async Task RegisterDeviceStatus(string connectionId)
        {
        }

        public async Task RegisterInstallation(string connectionId, Guid appId)
        {
            deviceControlDataProvider.RegisterInstallation(connectionId, appId);
        }

        public async void UpdateMissingSerialNumbersFromClients()
        {
            if(_isCheckingSerial) return;
            _isCheckingSerial = true; // avoid async calls - wait until all online clients have responded and went through all null entries.
            // ToDictionary copies the pending entries, so the loop can write serials back into
            // clientSerials while iterating.
            foreach (var elem in clientSerials.Where(a => a.Value == null).ToDictionary())
            {
                try
                {
                    var response = await hubContext.Clients.Client(elem.Key)
                        .InvokeAsync<string>("GetSerial", new CancellationTokenSource().Token);

                    // A null or empty reply leaves the entry null, and a failed call is swallowed,
                    // so that client is asked again on the next run.
                    if (!string.IsNullOrEmpty(response))
                    {
                        clientSerials[elem.Key] = response;
                        // Persists the connection id under that serial so GetConnectionId and
                        // RunAppOnDevice can reach the device.
                        await deviceControlDataProvider.UpdateSignalRConnectionId(response, elem.Key);
                    }

                }
                catch (Exception e)
                {
                }
            }
            _isCheckingSerial = false;

        }

        public async void PingConnections()
        {
        }
    }
}
