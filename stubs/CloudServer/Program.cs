/*
 * Console entry of the cloud stand-in (see CloudServerHost): parses the command line and runs until Ctrl+C.
 *   dotnet run --project stubs/CloudServer -- --port 18443 --stun-port 3478 --ota-dir ./ota [--secret KEY] [--relay-cap-kbps 1500]
 */
using System.Net;
using CyviVia.CloudServer;

int port = 18443, stunPort = 3478, relayCap = 1500;
string? otaDir = "./ota", secret = null;
var bind = IPAddress.Any;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    var value = args[i + 1];
    switch (args[i])
    {
        case "--port": port = int.Parse(value); break;
        case "--stun-port": stunPort = int.Parse(value); break;
        case "--ota-dir": otaDir = Path.GetFullPath(value); break;
        case "--secret": secret = value; break;
        case "--relay-cap-kbps": relayCap = int.Parse(value); break;
        case "--bind": bind = IPAddress.Parse(value); break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

await using var server = new CloudServerHost(port, stunPort, otaDir, bind, secret, relayCap, line => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {line}"));
server.Start();
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
