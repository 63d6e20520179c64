/*
 * Configures the web app: a SQLite PlatformDbContext that also backs Identity, MVC and Razor
 * pages, SignalR, and singleton services plus a hosted background service. Before serving requests
 * it creates the database and the file folders, then maps the routes and the two hubs.
 */
using GoKart.Hubs;
using GoKart.Services;
using Mdm.DatabaseProvider;
using Mdm.DatabaseProvider.Data;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<PlatformDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddDefaultIdentity<PlatformUser>(options => options.SignIn.RequireConfirmedAccount = true)
    .AddEntityFrameworkStores<PlatformDbContext>();
builder.Services.AddControllersWithViews();
builder.Services.AddRazorPages();
// ChatHub waits inside its methods for the headsets' answers; SignalR asks for more than one
// invocation at a time per client for that.
builder.Services.AddSignalR(options => options.MaximumParallelInvocationsPerClient = 2);

builder.Services.AddSingleton<DatabaseChangesHandler>();
// These providers are singletons while the DbContext is scoped, so they take a scope factory
// rather than the context itself.
builder.Services.AddSingleton<IDeviceControlDataProvider, DeviceControlDataProvider>();
builder.Services.AddSingleton<IFileControlDataProvider, FileControlDataProvider>();
builder.Services.AddSingleton<IFileService, StubWebserverFileService>();
builder.Services.AddSingleton<IMdmDeviceService, DatabaseMdmDeviceService>();
builder.Services.AddHostedService<DeviceBackgroundService>();

var app = builder.Build();

// The context is scoped, so it is resolved inside a scope that disposes it afterwards.
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema only when the database does not exist; it does not alter an
    // existing one.
    scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Database.EnsureCreated();
}
foreach (var folder in new[] { "Apks", "Images" })
{
    Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "ServerFiles", folder));
}

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Home/Error");
}
app.UseRouting();
// Authentication must run before authorization so that the user is known when access is checked.
app.UseAuthentication();
app.UseAuthorization();

app.MapControllerRoute(name: "default", pattern: "{controller=Home}/{action=Index}/{id?}");
app.MapRazorPages();
app.MapHub<ChatHub>("/chatHub");
app.MapHub<StreamReceiverHub>("/streamReceiverHub");

app.Run();
