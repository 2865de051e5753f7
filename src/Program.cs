/*
 * Builds the web host, registers MVC, a typed UltraMsg HttpClient and a scoped sensor service,
 * then serves controllers.
 */
using AxonSense.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllersWithViews();
builder.Services.AddHttpClient<UltraMsgService>();
builder.Services.AddScoped<SensorKontrolServisi>();

var app = builder.Build();
app.MapControllers();
app.Run();
