/*
 * Starts a web host with CMS and Galvera services, authentication, authorization, controllers and
 * content routes.
 */
using EPiServer;
using Galvera;
using Microsoft.AspNetCore.Builder;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCms();
builder.Services.AddGalvera();

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapContent();
app.Run();

public partial class Program;
