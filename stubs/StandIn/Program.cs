// Stand-in server for the platform API, the gatekeeper API and the sign-in provider (see README).
// Its data lives in Azurite (Storage.cs); the address, the web app origin and the users come from appsettings.json.
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

builder.Services.AddCors(o => o.AddDefaultPolicy(p => p
    .WithOrigins(config["WebApp:Origin"].TrimEnd('/'))
    .AllowAnyMethod()
    .WithHeaders("Authorization", "Content-Type", "X-GCOpenAI-AppId", "X-GCOpenAI-Company", "X-GCOpenAI-Model",
        "X-GCOpenAI-RegionName", "X-GCOpenAI-SessionId", "X-GCOpenAI-RequestTimeStamp", "X-AskMeX-UserQuestionId", "X-Referer-Host")));
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
{
    o.MapInboundClaims = false;
    o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = config["SignIn:Authority"].TrimEnd('/'),
        ValidAudience = config["SignIn:ClientId"],
        IssuerSigningKey = SignIn.Key,
        NameClaimType = "name",
        RoleClaimType = "role"
    };
});
builder.Services.AddAuthorization();

var app = builder.Build();
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();

Storage.Init(app.Configuration, app.Environment.ContentRootPath);
await Storage.PrepareAsync();

SignIn.Map(app);
var api = app.MapGroup("/api").RequireAuthorization();
var platform = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
    string.IsNullOrEmpty(ctx.HttpContext.Request.Headers["X-GCOpenAI-Company"])
        ? ErrorDetail.Bad("X-GCOpenAI-Company header is required")
        : await next(ctx));
Gatekeeper.Map(api);
ModelRoutes.MapGatekeeper(api);
PlatformStorage.Map(platform);
ModelRoutes.Map(platform);

await Storage.SeedAsync();
await Gatekeeper.SeedAsync();
await ModelRoutes.SeedAsync(app.Configuration);

app.Run();

public static class ErrorDetail
{
    /// <summary>A 400 with the body that the clients read as ErrorDetail.</summary>
    public static IResult Bad(string message) =>
        Results.Json(new { message, type = "invalid_request", param = (string)null, code = 400, status = "invalid_request" }, statusCode: 400);
}
