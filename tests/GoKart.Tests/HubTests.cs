/*
 * Drives the hubs with test clients that play headsets and a console, checking results through
 * pages, the device provider and the process console. All tests in the class share one database,
 * so each test uses serial numbers of its own. Devices are created through the web form first.
 */
using System.Text.Json;
using Mdm.Dto;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using static GoKart.Tests.GoKartFactory;

namespace GoKart.Tests;

/// <summary>
/// Headsets and the console over SignalR, played by the tests' own clients.
/// </summary>
public class HubTests(GoKartFactory app) : IClassFixture<GoKartFactory>
{
    private async Task<string> Details(string serial)
    {
        // First throws when no device has the serial, so the test fails there rather than on a
        // missing page.
        var id = (await app.Devices.GetAllDevices()).First(d => d.SerialNo == serial).Id;
        return await app.Browser.GetStringAsync($"/Device/DeviceDetails/{id}");
    }

    [Fact]
    public async Task HeadsetConnectsReportsAndDisconnects()
    {
        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-1"));
        var headset = await app.Headset("HS-1");
        // The test expects Yes while the headset is connected and No after it disconnects.
        Assert.Contains("<dd>Yes</dd>", await Details("HS-1"));

        // Battery level and status travel as strings; the hub is expected to turn them into an int
        // and a DeviceStatusEnum.
        await headset.InvokeAsync("OnBatteryLevelChange", "57");
        await headset.InvokeAsync("OnDeviceStatusChange", "Streaming");
        // Flying is not a DeviceStatusEnum name, so the call must fail back to the client as a
        // HubException and leave Streaming in place.
        await Assert.ThrowsAsync<HubException>(() => headset.InvokeAsync("OnDeviceStatusChange", "Flying"));
        await Eventually(async () => (await Details("HS-1")).Contains("<dd>57</dd>"));
        Assert.Contains("<dd>Streaming</dd>", await Details("HS-1"));

        await headset.DisposeAsync();
        // Disposing the client closes its connection, after which the page must show the device as
        // disconnected.
        await Eventually(async () => (await Details("HS-1")).Contains("<dd>No</dd>"));
    }

    [Fact]
    public async Task MessagesAndCommandsReachHeadsets()
    {
        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-C"));
        var message = new TaskCompletionSource<string>();
        var command = new TaskCompletionSource<string>();
        await using var headset = await app.Headset("HS-C", hub =>
        {
            // TrySetResult ignores later calls, so a repeated message cannot throw inside the
            // handler.
            hub.On<string, string>("ReceiveMessage", (user, text) => message.TrySetResult($"{user}: {text}"));
            hub.On<string>("ExecuteCommand", text => command.TrySetResult(text));
        });

        await headset.InvokeAsync("SendMessage", "ops", "hello");
        Assert.Equal("ops: hello", await message.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // A command for an unknown serial must complete without a HubException; only the call for
        // HS-C has to reach the headset.
        await headset.InvokeAsync("RunCommandOnHeadset", "reboot", "UNKNOWN");
        await headset.InvokeAsync("RunCommandOnHeadset", "reboot", "HS-C");
        Assert.Equal("reboot", await command.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task AppsLaunchOnHeadsets()
    {
        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-L1"));
        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-L2"));
        // HS-L1 answers true and then false; HS-L2 answers true only for the kart package.
        var answers = new Queue<bool>([true, false]);
        await using var first = await app.Headset("HS-L1", hub => hub.On("LaunchPackage", (string package) => answers.Dequeue()));
        await using var second = await app.Headset("HS-L2", hub => hub.On("LaunchPackage", (string package) => package == "com.example.kart"));

        Assert.True(await first.InvokeAsync<bool>("RunAppOnHeadset", "com.example.kart", "HS-L1"));
        Assert.False(await first.InvokeAsync<bool>("RunAppOnHeadset", "com.example.kart", "HS-L1"));
        // The queue is empty at this point, so a call reaching HS-L1 would throw in Dequeue; the
        // false must come without asking any headset.
        Assert.False(await first.InvokeAsync<bool>("RunAppOnHeadset", "com.example.kart", "UNKNOWN"));
        answers.Enqueue(false);
        // Answers follow the serial order: HS-L1 gives the queued false, UNKNOWN gives false, and
        // HS-L2 matches the package and gives true.
        Assert.Equal([false, false, true], await first.InvokeAsync<List<bool>>("RunAppOnHeadsets", "com.example.kart", new List<string> { "HS-L1", "UNKNOWN", "HS-L2" }));
    }

    [Fact]
    public async Task AssignedPackagesSyncAndRun()
    {
        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-S"));
        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-E"));
        var id = await app.Upload("Kart Race", "com.example.kart", [5, 6, 7]);
        await app.Post("/Application/AssignAppToHeadset", ("SerialNo", "HS-S"), ("applicationId", id.ToString()));
        await app.Post("/Application/AssignAppToHeadset", ("SerialNo", "HS-E"), ("applicationId", id.ToString()));
        var synced = new TaskCompletionSource<string>();
        var requested = new TaskCompletionSource<Guid>();
        var command = new TaskCompletionSource<string>();
        var emptyAnswered = new TaskCompletionSource();
        var emptyRequested = false;
        await using var headset = await app.Headset("HS-S", hub =>
        {
            // HS-S answers with every package it was sent, and the test then expects a RequestFile
            // for that package's file. HS-E answers with an empty list and must get no
            // RequestFile.
            hub.On("SyncAllPackages", (string json) =>
            {
                synced.TrySetResult(json);
                return JsonSerializer.Deserialize<List<PackageDto>>(json);
            });
            hub.On<Guid>("RequestFile", fileId => requested.TrySetResult(fileId));
            hub.On<string>("ExecuteCommand", text => command.TrySetResult(text));
        });
        await using var upToDate = await app.Headset("HS-E", hub =>
        {
            hub.On("SyncAllPackages", (string json) =>
            {
                emptyAnswered.TrySetResult();
                return new List<PackageDto>();
            });
            hub.On<Guid>("RequestFile", fileId => emptyRequested = true);
        });

        var payload = JsonSerializer.Deserialize<List<PackageDto>>(await synced.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        // One package, carrying the name and the version 1.2 that Upload submits.
        Assert.Equal(("com.example.kart", "1.2"), (payload.Single().PackageName, payload.Single().VersionNo));
        var fileId = await requested.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The requested id downloads the uploaded bytes, so it names the package file.
        Assert.Equal([5, 6, 7], await app.Browser.GetByteArrayAsync($"/File/{fileId}"));
        await emptyAnswered.Task.WaitAsync(TimeSpan.FromSeconds(15));
        // The pause gives a stray RequestFile time to reach HS-E before the flag is checked.
        await Task.Delay(1000);
        Assert.False(emptyRequested);

        await app.Post("/Device/RunApplicationOnDevice", ("serial", "HS-S"), ("Id", id.ToString()));
        // The web action reaches the headset as an ExecuteCommand naming the package.
        Assert.Equal("Run app: com.example.kart", await command.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task InstallationIsRegistered()
    {
        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-I"));
        var id = await app.Upload("Installed Race", "com.example.installed", [1]);
        await using var headset = await app.Headset("HS-I");

        // Guid.Empty names no application; Assert.Single below shows that it added no package
        // while the real id added one.
        await headset.InvokeAsync("RegisterInstallation", Guid.Empty);
        await headset.InvokeAsync("RegisterInstallation", id);
        await Eventually(async () => (await app.Browser.GetStringAsync($"/Home/DeviceInfo/{id}")).Contains("HS-I"));
        Assert.Single(await app.Devices.GetRequiredPackages("HS-I"));
    }

    [Fact]
    public async Task ConsoleHearsDeviceChanges()
    {
        var added = new TaskCompletionSource<(string, string)>();
        var modified = new TaskCompletionSource<string>();
        await using var console = app.Hub();
        console.On<string, string>("EntityAdded", (json, type) => added.TrySetResult((json, type)));
        // Connecting the headset also updates the device and raises its own EntityModified, so
        // only the message carrying battery level 33 completes the source.
        console.On<string, string>("EntityModified", (json, type) => { if (json.Contains("\"BatteryLevel\":33")) modified.TrySetResult(type); });
        await console.StartAsync();
        // The console registers before the device is created so that it hears the EntityAdded.
        await console.InvokeAsync("RegisterGoKartId");

        await app.Post("/Device/CreateDevice", ("SerialNo", "HS-K"));
        var (json, type) = await added.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Device", type);
        Assert.Contains("\"SerialNo\":\"HS-K\"", json);
        await using var headset = await app.Headset("HS-K");
        await headset.InvokeAsync("OnBatteryLevelChange", "33");
        Assert.Equal("Device", await modified.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task StreamedMessagesReachServerConsole()
    {
        var output = new StringWriter();
        var original = Console.Out;
        // Console.Out is process-wide and is written from server threads, so the writer is
        // synchronized and the original is restored in finally.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            await using var stream = app.Hub("/streamReceiverHub");
            await stream.StartAsync();
            // SendAsync streams each item of the async enumerable to UploadStream; Task.Yield puts
            // a pause between a and b.
            await stream.SendAsync("UploadStream", Messages());
            await Eventually(() => Task.FromResult(output.ToString().Contains(": a") && output.ToString().Contains(": b")));
        }
        finally
        {
            Console.SetOut(original);
        }

        static async IAsyncEnumerable<string> Messages()
        {
            yield return "a";
            await Task.Yield();
            yield return "b";
        }
    }
}
