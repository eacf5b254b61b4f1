/*
 * Stand-in for the releases service: serves the release files in a folder on 127.0.0.1 in the form
 * the update check reads. Usage: dotnet run --project stubs/update-server -- <folder> [port]
 * Point the program at it with GALLEREX_UPDATE_URL=<printed URL>.
 */
using GalleRex.Stubs;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: UpdateServer <folder> [port]");
    return 2;
}
using ReleaseServer server = new();
string url = server.Start(Path.GetFullPath(args[0]), args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine(url);
Console.WriteLine("GALLEREX_UPDATE_URL=" + url);
await Task.Delay(Timeout.Infinite);
return 0;
