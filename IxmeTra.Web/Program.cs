/*
 * Binds the Brirotix section once, shares it as a singleton, and aims BrirotixClient's HttpClient
 * at its BaseUrl.
 */
using IxmeTra.Web;

var builder = WebApplication.CreateBuilder(args);

var settings = builder.Configuration.GetSection("Brirotix").Get<BrirotixSettings>()!;
builder.Services.AddSingleton(settings);
builder.Services.AddHttpClient<BrirotixClient>(client => client.BaseAddress = new Uri(settings.BaseUrl));
builder.Services.AddControllersWithViews();

var app = builder.Build();
app.MapControllers();
app.Run();
