/*
 * Starts the real Program under WebApplicationFactory with its own temporary SQLite file, swapping
 * the connection string before the host is built. Tests drive it through one cookie-keeping
 * HttpClient, form helpers that carry antiforgery tokens, and an upload helper that finds the new
 * application's id on the list page. SignalR clients run over the in-memory server. Eventually
 * polls for results that arrive asynchronously, and disposal stops the host before deleting the
 * database file.
 */
using System.Net;
using System.Text.RegularExpressions;
using Mdm.DatabaseProvider;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoKart.Tests;

/// <summary>
/// The real program on a database of its own, with a browser-like client and SignalR clients.
/// </summary>
public class GoKartFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A new Guid per factory, so every test class gets an empty database of its own.
    /// </summary>
    private readonly string database = Path.Combine(Path.GetTempPath(), $"gokart-{Guid.NewGuid()}.db");
    private HttpClient browser;

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={database}");

    /// <summary>
    /// Created once and reused, so cookies from logins and antiforgery pages carry over between
    /// requests.
    /// </summary>
    public HttpClient Browser => browser ??= CreateClient();

    public IDeviceControlDataProvider Devices => Services.GetRequiredService<IDeviceControlDataProvider>();

    public Task<HttpResponseMessage> Post(string url, params (string Name, string Value)[] fields) =>
        Browser.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))));

    /// <summary>
    /// Posts a form of the page at pageUrl with that page's antiforgery token.
    /// </summary>
    public async Task<string> PostForm(string pageUrl, string url, params (string Name, string Value)[] fields)
    {
        // The GET also sets the antiforgery cookie in the shared client, and the post needs both
        // that cookie and the token taken from the form.
        var token = Regex.Match(await Browser.GetStringAsync(pageUrl), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var response = await Post(url, fields.Append(("__RequestVerificationToken", token)).ToArray());
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<Guid> Upload(string title, string packageName, byte[] apk, string apkName = "kart.apk")
    {
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(apk), "apk", apkName },
            { new ByteArrayContent([1, 2]), "images", "one.png" },
            { new ByteArrayContent([3, 4]), "images", "two.png" },
            { new StringContent(title), "FileUploadDto.Title" },
            { new StringContent("Fast laps"), "FileUploadDto.Description" },
            { new StringContent("Racing"), "FileUploadDto.Category" },
            { new StringContent(packageName), "FileUploadDto.PackageName" },
            { new StringContent("1.2"), "FileUploadDto.VersionNumber" }
        };
        (await Browser.PostAsync("/File", form)).EnsureSuccessStatusCode();
        var list = await Browser.GetStringAsync("/Application");
        // The title goes into the pattern unescaped, so it must hold no regex metacharacters. When
        // no link matches, Guid.Parse gets an empty string and throws.
        return Guid.Parse(Regex.Match(list, $"Details/([0-9a-f-]+)\">{title}<").Groups[1].Value);
    }

    /// <summary>
    /// The doubled braces leave {36} in the pattern, so only full 36-character Guids in quoted
    /// links such as "/File/&lt;id&gt;" match, returned in page order.
    /// </summary>
    public static string[] Links(string html, string prefix) =>
        Regex.Matches(html, $"\"/{prefix}/([0-9a-f-]{{36}})\"").Select(m => m.Groups[1].Value).ToArray();

    public static string Decode(string html) => WebUtility.HtmlDecode(html);

    public HubConnection Hub(string path = "/chatHub") => new HubConnectionBuilder()
        .WithUrl(new Uri(Server.BaseAddress, path), options =>
        {
            // Long polling runs over a plain HttpMessageHandler, which lets the client use the
            // test server's in-memory handler instead of a network socket.
            options.Transports = HttpTransportType.LongPolling;
            options.HttpMessageHandlerFactory = _ => Server.CreateHandler();
        })
        .Build();

    /// <summary>
    /// Connects a headset that answers GetSerial, once the server has stored its connection.
    /// </summary>
    public async Task<HubConnection> Headset(string serial, Action<HubConnection> handlers = null)
    {
        var hub = Hub();
        // Handlers are attached before StartAsync so that none of the server's calls can arrive
        // ahead of them.
        hub.On("GetSerial", () => serial);
        handlers?.Invoke(hub);
        await hub.StartAsync();
        // Returns only once the stored connection id equals this client's, so the caller can then
        // address the headset by its serial.
        await Eventually(async () => await Devices.GetSignalRConnectionId(serial) == hub.ConnectionId);
        return hub;
    }

    public static async Task Eventually(Func<Task<bool>> condition, int seconds = 15)
    {
        // Checks the condition first, then waits 200 ms between tries; the default of 15 seconds
        // allows about 75 tries before the assertion fails.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await condition(); await Task.Delay(200))
        {
            Assert.True(DateTime.UtcNow < end, "condition not met in time");
        }
    }

    public override async ValueTask DisposeAsync()
    {
        // The host is stopped first so the server is done with the file before it is deleted.
        await base.DisposeAsync();
        System.IO.File.Delete(database);
    }
}
