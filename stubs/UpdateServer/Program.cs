// Stand-in for the update server: serves check-update, heartbeat and the installer download
// under /api/front/client on this machine.
// Usage: dotnet run --project stubs/UpdateServer -- <port> <latest-version> <installer-file> [force] [notes]

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: UpdateServer <port> <latest-version> <installer-file> [force] [notes]");
    return 1;
}

var force = args.Length > 3 && bool.Parse(args[3]);
var notes = args.Length > 4 ? args[4] : "";
using var server = new UpdateServer.StandInServer(int.Parse(args[0]), Version.Parse(args[1]), args[2], force, notes);
server.Start();
Console.WriteLine($"update server stand-in on http://127.0.0.1:{args[0]}/api/front/client");
await Task.Delay(Timeout.Infinite);
return 0;
