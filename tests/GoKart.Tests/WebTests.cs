/*
 * Exercises the browser-facing pages for devices, applications and files through the shared
 * client. Devices are created by posting the create form or straight through the provider, and
 * applications through the factory's Upload. Checks read the rendered HTML or the downloaded
 * bytes. The class shares one database, so each test uses its own serials and titles.
 */
using System.Net;
using Mdm.Models;
using static GoKart.Tests.GoKartFactory;

namespace GoKart.Tests;

/// <summary>
/// The browser's jobs: devices, applications and their files.
/// </summary>
public class WebTests(GoKartFactory app) : IClassFixture<GoKartFactory>
{
    [Fact]
    public async Task HomeListsStoredDeviceAndPagesOpen()
    {
        // Added through the provider, skipping the web form, to show that stored devices reach the
        // home page.
        await app.Devices.AddDeviceToDB(new Device { SerialNo = "STORED-1" });

        Assert.Contains("STORED-1", await app.Browser.GetStringAsync("/"));
        Assert.Contains("Privacy", await app.Browser.GetStringAsync("/Home/Privacy"));
        foreach (var controller in new[] { "Home", "Device", "Application" })
        {
            // Each controller has its own Error action rendering the same error text.
            Assert.Contains("An error occurred", await app.Browser.GetStringAsync($"/{controller}/Error"));
        }
    }

    [Fact]
    public async Task RegisterShowAndDeleteDevices()
    {
        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-1"));
        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-2"));
        var list = await app.Browser.GetStringAsync("/Device");
        Assert.Contains("HS-1", list);
        Assert.Contains("HS-2", await app.Browser.GetStringAsync("/"));

        var hs2 = (await app.Devices.GetAllDevices()).Single(d => d.SerialNo == "HS-2").Id;
        Assert.Contains($"/Device/Delete/{hs2}", list);
        Assert.Contains("Device HS-2", await app.Browser.GetStringAsync($"/Device/DeviceDetails/{hs2}"));
        Assert.Contains("Delete device HS-2?", await app.Browser.GetStringAsync($"/Device/Delete/{hs2}"));
        // Deletion is confirmed by a post; afterwards only HS-2 may be gone from the list.
        await app.Post($"/Device/ConfirmDeleteDevice/{hs2}");

        list = await app.Browser.GetStringAsync("/Device");
        Assert.DoesNotContain("HS-2", list);
        Assert.Contains("HS-1", list);
    }

    [Fact]
    public async Task UploadShowAndDownloadApplication()
    {
        var id = await app.Upload("Kart Race", "com.example.kart", [7, 8, 9]);

        var details = await app.Browser.GetStringAsync($"/Application/Details/{id}");
        foreach (var field in new[] { "Kart Race", "Fast laps", "Racing", "com.example.kart", "1.2", "one.png", "two.png" })
        {
            Assert.Contains(field, details);
        }
        // Links come in page order: the package file first, then the two images.
        var files = Links(details, "File");
        var apk = await app.Browser.GetAsync($"/File/{files[0]}");
        Assert.Equal([7, 8, 9], await apk.Content.ReadAsByteArrayAsync());
        // The download keeps the uploaded file name in Content-Disposition.
        Assert.Equal("kart.apk", apk.Content.Headers.ContentDisposition.FileName);
        Assert.Equal(3, files.Length);
        Assert.NotEmpty(await app.Browser.GetByteArrayAsync($"/File/{files[1]}"));
        Assert.Contains("FileUploadDto.Title", await app.Browser.GetStringAsync("/Application/Create"));
    }

    [Fact]
    public async Task UploadRefusesFileThatIsNotApk()
    {
        // Any exception counts: a refused post fails EnsureSuccessStatusCode, and a title missing
        // from the list makes the id lookup in Upload throw.
        await Assert.ThrowsAnyAsync<Exception>(() => app.Upload("Notes", "com.example.notes", [1], "notes.txt"));
        Assert.DoesNotContain("Notes", await app.Browser.GetStringAsync("/Application"));
    }

    [Fact]
    public async Task UnknownFileGetsPlaceholder()
    {
        var response = await app.Browser.GetAsync($"/File/{Guid.NewGuid()}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // An unknown id still answers 200 with a placeholder package rather than 404.
        Assert.Equal("stubapp.apk", response.Content.Headers.ContentDisposition.FileName);
    }

    [Fact]
    public async Task AssignRunAndDeleteApplication()
    {
        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-7"));
        var id = await app.Upload("Assigned Race", "com.example.assigned", [1]);

        await app.Post("/Application/AssignAppToHeadset", ("SerialNo", "HS-7"), ("applicationId", id.ToString()));
        Assert.Contains("HS-7", await app.Browser.GetStringAsync($"/Application/DeviceInfo/{id}"));
        Assert.Contains("HS-7", await app.Browser.GetStringAsync($"/Home/DeviceInfo/{id}"));
        // The run post only has to succeed, since no headset is connected for HS-7 here.
        var run = await app.Post("/Device/RunApplicationOnDevice", ("serial", "HS-7"), ("Id", id.ToString()));
        Assert.Equal(HttpStatusCode.OK, run.StatusCode);

        // Applications are deleted through the File pages by application id; afterwards the title
        // must be gone from the list.
        Assert.Contains("Delete Assigned Race?", await app.Browser.GetStringAsync($"/File/Delete?id={id}"));
        (await app.Post($"/File/ConfirmDelete?id={id}")).EnsureSuccessStatusCode();
        Assert.DoesNotContain("Assigned Race", await app.Browser.GetStringAsync("/Application"));
    }
}
