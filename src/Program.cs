/*
 * Sets up and runs the web host: MVC, cookie sign-in and SignalR services, calls that set the
 * content root, log folder and start time, a middleware that records the site's base URL, and the
 * two realtime hubs and the routes.
 */
using System.IO;
using AppCompleteGeneric;
using AppCompleteGeneric.Controllers;
using AppCompleteGeneric.admin;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews(options =>
    options.ModelMetadataDetailsProviders.Add(new SuppressChildValidationMetadataProvider(typeof(MemoryInfoVM))));
builder.Services.AddMemoryCache();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options => options.LoginPath = "/Account/Login");
builder.Services.AddSignalR();

var app = builder.Build();

Eco.MVC.MapPathService.RootPath = app.Environment.ContentRootPath;
LogUsage.InitLogPath(Path.Combine(AppCompleteGenericCommon.Common.GetFilePathToAppData(), "Logs"));
CommonServer.SetAppStartTime();
app.Lifetime.ApplicationStopping.Register(CommonServer.SetAppEndTime);
PeriodicActionSupervisor.Singleton(null);

app.Use((context, next) =>
{
    AppCompleteGenericCommon.Common.RememberUrl(context.Request.Scheme + "://" + context.Request.Host + context.Request.PathBase + "/");
    return next(context);
});
app.UseStaticFiles();
app.UseRouting();
// Kept between routing and authorization, so that authorization sees the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.MapHub<RealtimeEventPushHub>("/RealtimeEventPushHub");
app.MapHub<RealtimeStateHub>("/RealtimeStateHub");
app.MapControllers();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.Run();

public partial class Program { }
