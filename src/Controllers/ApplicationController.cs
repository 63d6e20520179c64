/*
 * MVC controller that lists uploaded applications, shows one application, and assigns an
 * application to a headset by serial number. Application data comes from the file data provider
 * and device lists from the device data provider. After an assignment, the controller redirects to
 * the per-application device overview.
 */
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;
using GoKart.Models;
using Mdm.DatabaseProvider;
using Mdm.DatabaseProvider.Data;
using Mdm.Models;
using Microsoft.AspNetCore.Identity;

namespace GoKart.Controllers
{
    public class ApplicationController : Controller
    {
        private readonly IFileControlDataProvider fileControlDataProvider;
        private readonly IDeviceControlDataProvider deviceControlDataProvider;

        public ApplicationController(IFileControlDataProvider fileControlDataProvider, IDeviceControlDataProvider deviceControlDataProvider)
        {
            this.fileControlDataProvider = fileControlDataProvider;
            this.deviceControlDataProvider = deviceControlDataProvider;
        }

        public IActionResult Index()
        {
            // Only applications whose file still has DeletedOn at the default DateTime.MinValue
            // are listed, so files with a deletion date set are hidden.
            var applications = fileControlDataProvider.GetAllApplication().Result.Where(a => a.ApplicationFile.File.DeletedOn == DateTime.MinValue).ToList();
            var model = new ApplicationVM()
            {
                Applications = applications
            };
            return View(model);
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            // The current Activity id is used when tracing is active, otherwise the request's
            // trace identifier. Either way the error page shows an id that can be matched to logs.
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }

        [HttpGet]
        public async Task<IActionResult> Create()
        {
            return View();
        }

        [HttpGet]
        public async Task<IActionResult> Details(Guid id)
        {
            var app = await this.fileControlDataProvider.GetApplication(id);
            return View(app);
        }

        [HttpPost]
        public async Task<IActionResult> AssignAppToHeadset(string SerialNo, Guid applicationId)
        {
            await this.fileControlDataProvider.AddApplicationToDevice(SerialNo, applicationId);

            // The redirect returns to the device overview of the same application, where the newly
            // assigned headset should now appear.
            return RedirectToAction("DeviceInfo", new { id = applicationId });
        }

        [HttpGet]
        public async Task<IActionResult> DeviceInfo(Guid id)
        {
            var devices = this.deviceControlDataProvider.GetAllDevices().Result;
            // Devices are loaded once. The full list fills the assignment choices, while
            // DeviceDtos keeps only devices holding a package whose Id equals the application id,
            // i.e. where the application is already assigned.
            var deviceDto = new ApplicationDeviceOverviewVM()
            {
                AvailableDevices = devices,
                Application = this.fileControlDataProvider.GetApplication(id).Result,
                DeviceDtos = devices.Where(d => d.Packages.Any(p => p.Id == id)).ToList()
            };
            return View(deviceDto);
        }
    }
}
