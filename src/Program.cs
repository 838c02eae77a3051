/*
 * Builds and starts the web server. Autofac modules supply the services, and cookie authentication
 * answers unauthenticated or forbidden calls with bare 401 and 403 codes. Data-protection keys are
 * stored through a separate small container. Before serving, it sets the key-file cipher from
 * configuration, creates the data folder, applies the database schema and seeds a local
 * administrator if one is configured. Requests then pass through an exception-mapping step,
 * routing, authentication, UI, user context and authorization before reaching the controllers.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Server.AppInsights;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Ui;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    container.RegisterModule<DatabaseModule>();
    container.RegisterModule<CyveTorAuthenticationModule>();
    container.RegisterModule<LicensingModule>();
    container.RegisterModule<UiModule>();
    container.RegisterModule<TimelinesModule>();
    container.RegisterModule<MyTimelinesModule>();
    container.RegisterModule<UsersModule>();
    container.RegisterActiveDirectory();
});

builder.Services.AddControllers().AddNewtonsoftJson();
// Sampling is what AppInsights:Sampling configures (ConfigureAppInsights); the adaptive sampling
// that would run ahead of it is off.
builder.Services.AddApplicationInsightsTelemetry(options => options.EnableAdaptiveSampling = false);
builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsights:Sampling"));
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
       .AddCookie(options =>
        {
            // Without these handlers the cookie scheme would redirect to a login page; callers get
            // the status code instead.
            options.Events.OnRedirectToLogin = context => WriteStatusCode(context.Response, StatusCodes.Status401Unauthorized);
            options.Events.OnRedirectToAccessDenied = context => WriteStatusCode(context.Response, StatusCodes.Status403Forbidden);
        });
builder.Services.AddAuthorization(options => options.DefaultPolicy = new AuthorizationPolicyBuilder(CookieAuthenticationDefaults.AuthenticationScheme).RequireAuthenticatedUser().Build());

// The key files are read and written through a container of their own, since data protection is
// set up before the server's container exists.
var keyStorage = new ContainerBuilder();
keyStorage.RegisterInstance(builder.Configuration).As<IConfiguration>();
keyStorage.RegisterInstance(LoggerFactory.Create(logging => logging.AddConsole())).As<ILoggerFactory>();
keyStorage.RegisterModule<DatabaseModule>();
keyStorage.RegisterType<FileXmlRepository>();
builder.Services.AddDataProtectionKeyStorage(keyStorage.Build());

var app = builder.Build();

// The cipher is set only when both settings are present. On Windows, leaving either out is allowed
// and the codec is not set here.
if (app.Configuration["DataProtection:Key"] is { } key && app.Configuration["DataProtection:Iv"] is { } iv)
{
    XmlAesCodec.SetKey(HexDecoder.Decode(key));
    XmlAesCodec.SetIv(HexDecoder.Decode(iv));
}
else if (!OperatingSystem.IsWindows())
{
    throw new InvalidOperationException("DataProtection:Key and DataProtection:Iv must be set.");
}

// Order matters: the schema must be applied before the administrator is looked up and saved.
Directory.CreateDirectory(app.Configuration.DataDir());
await app.Services.GetRequiredService<SqliteDatabase>().ApplySchemaAsync();
await CreateInitialAdministratorAsync(app.Services, app.Configuration);

app.ConfigureAppInsights();
// Comes ahead of routing, so these three exception types, thrown anywhere later in the pipeline,
// become 403, 404 or 400. Any other exception passes on unchanged.
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (Exception e) when (e is NotAuthorizedException or NotFoundException or OperationValidationException)
    {
        context.Response.StatusCode = e switch
        {
            NotAuthorizedException => StatusCodes.Status403Forbidden,
            NotFoundException => StatusCodes.Status404NotFound,
            _ => StatusCodes.Status400BadRequest
        };
    }
});
app.UseRouting();
app.UseAuthentication();
app.UseUi();
// Placed after authentication, so the signed-in user is known, and before authorization.
app.UseMiddleware<UserContextMiddleware>();
app.UseAuthorization();
app.MapControllers();

app.Run();

static Task WriteStatusCode(HttpResponse response, int statusCode)
{
    response.StatusCode = statusCode;
    return Task.CompletedTask;
}

// Seeds the first administrator once. With no Administrator:Username it does nothing, and it stops
// if a CyveTor user with the lower-cased name already exists (archived ones included), so restarts
// add no duplicate. The key is lower-cased while the username and display name keep the configured
// case: Admin is stored under key admin and shown as Admin. The password goes through
// PasswordHasher, and the saved user joins the administrators role under the id that the save
// returns.
static async Task CreateInitialAdministratorAsync(IServiceProvider services, IConfiguration configuration)
{
    if (configuration["Administrator:Username"] is not { } username)
        return;

    var userDatabase = services.GetRequiredService<IUserDatabase>();
    if ((await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", username.ToLower()), CancellationToken.None)).Length != 0)
        return;

    var password = services.GetRequiredService<PasswordHasher>().HashPassword(configuration["Administrator:Password"]!);
    var administrator = await userDatabase.SaveAsync(ServerUser.CreateNew("CyveTor", username.ToLower(), username, username) with { Password = password }, CancellationToken.None);
    await services.GetRequiredService<ServerRoleDatabase>().AddMemberAsync(ServerRoleDatabase.AdministratorsRoleId, administrator.UserId, CancellationToken.None);
}

public partial class Program;
