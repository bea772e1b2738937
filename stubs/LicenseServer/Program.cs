// STAND-IN for the maker's activation service: see RefusingActivationServer. Start it with
//   dotnet run --project stubs/LicenseServer [http://127.0.0.1:5077/]
// and point the program at it with FIELDFINDINGS_ACTIVATION_URL set to the same address.
using FieldFindings.LicenseServer;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5077/";
using var server = new RefusingActivationServer(prefix);
Console.WriteLine($"Refusing activation service stand-in listening on {prefix} (Ctrl+C stops it).");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
