/*
 * Home controller for the landing page, which lists every device, plus the privacy and error
 * pages. It also has a view of the devices that hold a given package.
 */
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;
using GoKart.Models;
using Mdm.DatabaseProvider.Data;
using Mdm.DatabaseProvider;
using Microsoft.AspNetCore.Authorization;

namespace GoKart.Controllers
{
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> _logger;
        private readonly PlatformDbContext _platformDbContext;
        private readonly IFileControlDataProvider fileControlDataProvider;
        private readonly IDeviceControlDataProvider deviceControlDataProvider;

        public HomeController(ILogger<HomeController> logger, PlatformDbContext platformDbContext, IFileControlDataProvider fileControlDataProvider, IDeviceControlDataProvider deviceControlDataProvider)
        {
            this.deviceControlDataProvider = deviceControlDataProvider;
            _platformDbContext = platformDbContext;
            this.fileControlDataProvider = fileControlDataProvider;
            _logger = logger;
        }

        /// <summary>
        /// AllowAnonymous lets the device list be shown without signing in, even where
        /// authorization is otherwise required.
        /// </summary>
        [AllowAnonymous]
        public IActionResult Index()
        {
            // Unlike the device list in DeviceController, no DeletedOn filter is applied here, so
            // soft-deleted devices are included.
            var devices = this.deviceControlDataProvider.GetAllDevices().Result;
            var model = new DeviceDetailsDto { DeviceDtos = devices };
            return View(model);
        }

        public IActionResult Privacy()
        {
            return View();
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }

        [HttpGet]
        public async Task<IActionResult> DeviceInfo(Guid id)
        {
            var devices = this.deviceControlDataProvider.GetAllDevices().Result;
            var deviceDto = new DeviceDetailsDto()
            {
                DeviceDtos = devices.Where(d => d.Packages.Any(p => p.Id == id)).ToList()
            };
            return View(deviceDto);
        }
    }
}
