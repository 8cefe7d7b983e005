// Stand-in for the license server, which can't be had here. It answers the two calls that
// LicenseService makes, in the form LicenseService reads, and refuses every one of them.
// Start: dotnet run --project stubs/LicenseServer --urls http://127.0.0.1:5080
var app = WebApplication.Create(args);

var refusal = new { status = "error", reason = "invalid_license" };
app.MapPost("/api/license/activate", () => Results.Json(refusal, statusCode: StatusCodes.Status403Forbidden));
app.MapPost("/api/license/deactivate", () => Results.Json(refusal, statusCode: StatusCodes.Status403Forbidden));

app.Run();
