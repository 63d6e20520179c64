using Mdm.Models;

namespace GoKart.Tests;

/// <summary>
/// The browser's jobs: devices, applications and their files.
/// </summary>
public class WebTests(GoKartFactory app) : IClassFixture<GoKartFactory>
{
    [Fact]
    public async Task HomeListsStoredDeviceAndPagesOpen()
    {
        await app.Devices.AddDeviceToDB(new Device { SerialNo = "STORED-1" });

        Assert.Contains("STORED-1", await app.Browser.GetStringAsync("/"));
        Assert.Contains("Privacy", await app.Browser.GetStringAsync("/Home/Privacy"));
        foreach (var controller in new[] { "Home", "Device", "Application" })
        {
            Assert.Contains("An error occurred", await app.Browser.GetStringAsync($"/{controller}/Error"));
        }
    }
}
