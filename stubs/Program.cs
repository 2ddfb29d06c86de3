// Starts one of the stand-ins for the outside things the program talks to: the router or the
// statistics site. Ctrl+C stops it.
using DSLStatsNg.Stubs;

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};

switch (args)
{
    case ["router", var port, var user, var password, var folder, ..]:
        var router = new RouterStub(int.Parse(port), user, password, folder, args.Length > 5 ? args[5] : "xdslcmd");
        Console.WriteLine($"Router stand-in listening on 127.0.0.1:{router.Port}, serving {Path.GetFullPath(folder)}");
        await router.RunAsync(stop.Token);
        return 0;
    case ["upload", var port, var key]:
        Console.WriteLine($"Upload site stand-in listening on http://127.0.0.1:{port}/");
        await new UploadSiteStub(int.Parse(port), key).RunAsync(stop.Token);
        return 0;
    default:
        Console.Error.WriteLine("usage: router <port> <user> <password> <folder> [command] | upload <port> <key>");
        return 2;
}
