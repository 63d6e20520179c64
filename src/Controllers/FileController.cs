/*
 * API-style controller routed under /File. It uploads an application package together with its
 * images, streams a stored file back for download, and handles the two-step delete of an
 * application. Upload hands the form fields and files to IFileService. Download reads a stream and
 * file name from the same service. Delete goes through the file data provider and returns to the
 * application list.
 */
using GoKart.Models;
using GoKart.Services;
using Mdm.DatabaseProvider;
using Mdm.DatabaseProvider.Data;
using Mdm.Dto;
using Mdm.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;

namespace GoKart.Controllers
{
    /// <summary>
    /// With attribute routing, every action needs its own template below; the upload POST uses the
    /// bare /File route.
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class FileController : Controller
    {
        private readonly IFileService fileService;
        private readonly IWebHostEnvironment hostEnvironment;
        private readonly PlatformDbContext _platformDbContext;
        private readonly IFileControlDataProvider fileControlDataProvider;

        public FileController(IFileService fileService, IWebHostEnvironment hostEnvironment, PlatformDbContext platformDbContext, IFileControlDataProvider fileControlDataProvider)
        {
            this.fileService = fileService;
            this.hostEnvironment = hostEnvironment;
            _platformDbContext = platformDbContext;
            this.fileControlDataProvider = fileControlDataProvider;
        }

        [HttpPost]
        public async Task<IActionResult> Upload(IFormFile apk, IEnumerable<IFormFile> images, [FromForm] ApplicationVM vmResult)
        {
            // The APK and images come from the multipart form. The text fields come from the
            // nested FileUploadDto of the bound ApplicationVM, which must be present or this line
            // throws.
            await this.fileService.CreateApplication(vmResult.FileUploadDto.Title, vmResult.FileUploadDto.Description, vmResult.FileUploadDto.Category, vmResult.FileUploadDto.PackageName, vmResult.FileUploadDto.VersionNumber, apk, images);

            return RedirectToAction("Index", "Application");
        }

        [HttpGet("{id}")]
        [ActionName("Download")]
        public async Task<IActionResult> Download(Guid id)
        {
            // A null stream means the id matched no stored file, so the action returns 404 instead
            // of an empty body.
            var (stream, fileName) = await this.fileService.GetFile(id);

            if (stream == null)
                return NotFound();

            // The generic binary content type plus a file name makes the browser save the file as
            // a download under that name.
            return File(stream, "application/octet-stream", fileName);
        }

        /// <summary>
        /// The route has no id segment, so the id is bound from the query string, e.g.
        /// /File/Delete?id=...
        /// </summary>
        [HttpGet("Delete")]
        [ActionName("Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            var app = await this.fileControlDataProvider.GetApplication(id);

            return View(app);
        }

        [HttpPost("ConfirmDelete")]
        [ActionName("ConfirmDelete")]
        public async Task<IActionResult> ConfirmDelete(Guid id)
        {
            try
            {
                await this.fileControlDataProvider.DeleteApplicationRecord(id);
            }
            catch (Exception e)
            {
                // Problem returns a 500 problem-details response carrying the exception message in
                // place of the redirect.
                return Problem(e.Message);
            }
            return RedirectToAction("Index", "Application");
        }
    }
}
