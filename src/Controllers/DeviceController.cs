/*
 * MVC controller for headset devices. It lists devices that are not soft-deleted, creates devices,
 * shows details, and handles a two-step delete. It also asks the device service to launch an
 * application on a headset by serial number. Persistence goes through the device data provider,
 * while launching goes through IMdmDeviceService.
 */
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;
using GoKart.Models;
using static Mdm.DatabaseProvider.Data.PlatformDbContext;
using Mdm.Models;
using Microsoft.EntityFrameworkCore;
using System.Data;
using Microsoft.AspNetCore.SignalR;
using GoKart.Hubs;
using Microsoft.AspNetCore.Identity;
using Mdm.DatabaseProvider.Data;
using Mdm.DatabaseProvider;
using Microsoft.AspNetCore.Authorization;
using System.Net.Http;
using GoKart.Services;

namespace GoKart.Controllers
{
    public class DeviceController : Controller
    {
        private readonly ILogger<DeviceController> _logger;
        private readonly IFileControlDataProvider fileControlDataProvider;
        private readonly IDeviceControlDataProvider deviceControlDataProvider;
        private readonly IMdmDeviceService deviceService;


        public DeviceController(
            ILogger<DeviceController> logger,
            IFileControlDataProvider fileControlDataProvider,
            IDeviceControlDataProvider deviceControlDataProvider,
            IMdmDeviceService deviceService)
        {
            this.deviceControlDataProvider = deviceControlDataProvider;
            this.deviceService = deviceService;
            this.fileControlDataProvider = fileControlDataProvider;
            _logger = logger;
        }

        public IActionResult Index()
        {
            var allDevices = deviceControlDataProvider.GetAllDevices().Result;
            // Devices whose DeletedOn is anything other than DateTime.MinValue are left out, so
            // deleted records stay stored but hidden from the list.
            var model = new DeviceDetailsDto { DeviceDtos = allDevices.Where(d => d.DeletedOn == DateTime.MinValue).ToList() };
            return View(model);
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }

        [HttpGet]
        public async Task<IActionResult> CreateDevice()
        {
            return View();
        }

        [HttpPost]
        public async Task<IActionResult> CreateDevice(Device device)
        {
            // An invalid model is dropped without feedback; both paths redirect to the list.
            if (ModelState.IsValid)
            {
                Guid id = deviceControlDataProvider.AddDeviceToDB(device).Result;
            }

            return RedirectToAction("Index");
        }

        [HttpGet]
        public async Task<IActionResult> DeviceDetails(Guid id)
        {
            var item = await deviceControlDataProvider.GetDevice(id);
            return View(item);
        }

        [HttpGet]
        public async Task<IActionResult> Delete(Guid id)
        {
            // The GET action only loads the device for a confirmation view; the record is removed
            // by the POST to ConfirmDeleteDevice.
            var device = await deviceControlDataProvider.GetDevice(id);

            return View(device);
        }

        [HttpPost]
        public async Task<IActionResult> ConfirmDeleteDevice(Guid id)
        {
            await this.deviceControlDataProvider.DeleteDeviceRecord(id);

            // The controller is named explicitly, so the redirect goes to the device list even if
            // this action is reached from another view.
            return RedirectToAction("Index", "Device");
        }

        [HttpPost]
        public async Task<IActionResult> RunApplicationOnDevice(string serial, [Bind("Id")] Application application)
        {
            this.deviceService.RunAppOnDevice(serial, application.Id);
            return Ok();
        }
    }
}
