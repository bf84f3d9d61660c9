// Stand-in for the update host (https://updates.example, the constant Updater.ManifestUrl names):
// serves printSetup/latest.json and the build it names, both made from a MelraTia.exe it is given.
// The manifest's version is that build's own, its sha256 the file's, unless the operator route says
// otherwise. stubs/setup.sh maps updates.example to this machine and makes and trusts the certificate.
// Start (as root, port 443): dotnet stubs/updates/bin/Debug/net10.0/UpdateHost.dll --build PATH
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(443, l => l.UseHttps(
    X509Certificate2.CreateFromPemFile("/etc/fennera-updates/cert.pem", "/etc/fennera-updates/key.pem"))));
var app = builder.Build();
var gate = new object();
string? build = app.Configuration["build"], sha256 = null, manifest = null;

app.MapGet("/printSetup/latest.json", () =>
{
    lock (gate)
    {
        if (manifest is not null) return Results.Text(manifest, "application/json");
        if (build is null) return Results.NotFound();
        return Results.Json(new
        {
            version = AssemblyName.GetAssemblyName(build).Version!.ToString(3),
            url = "https://updates.example/printSetup/MelraTia.exe",
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(build))).ToLowerInvariant(),
            notes = "Built " + File.GetLastWriteTimeUtc(build).ToString("u"),
        });
    }
});

app.MapGet("/printSetup/MelraTia.exe", () => { lock (gate) return build is null ? Results.NotFound() : Results.File(File.ReadAllBytes(build), "application/octet-stream"); });

// Another build, a checksum of the operator's own, or a manifest text served as it is.
app.MapPost("/operator/build", async (HttpRequest req) =>
{
    var body = (await JsonNode.ParseAsync(req.Body))!;
    lock (gate) { build = (string?)body["path"] ?? build; sha256 = (string?)body["sha256"]; manifest = (string?)body["manifest"]; }
    return Results.Json(new { ok = true });
});

app.Run();
