// Stand-in for the TedarikçiPlus licence and account server, which can't be had here.
// A small HTTPS server on this machine that always refuses: it answers GET /v1/challenge so that the
// app's signed call goes out, and refuses every signed call with the ApiError shape the client reads
// (/v1/login: INVALID_CREDENTIALS). No key, setting or date lets anyone past it.
// Usage: dotnet run --project stubs/LicenseServer -- <port>
using TedarikciPlus.Stubs;

var port = args.Length == 1 && int.TryParse(args[0], out var value) ? value : 8443;
await using var server = await RefusingLicenseServer.StartAsync(port);
Console.WriteLine($"Licence server stand-in (always refuses) on {server.Url}");
Console.WriteLine($"Certificate SHA-256 pin: {server.CertificateSha256}");
Console.WriteLine("license-api.json:");
Console.WriteLine(server.LicenseApiJson);
await server.WaitForShutdownAsync();
