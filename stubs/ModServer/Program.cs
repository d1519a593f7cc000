// Stand-in for the mods server: dotnet run --project stubs/ModServer -- PACK [PORT]
using System;
using System.Threading;
using FenleNix.Stubs;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: ModServer PACK [PORT]");
    return 2;
}
using var server = new ModServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8787);
Console.WriteLine("Serving " + args[0] + " on " + server.Url + " until stopped (Ctrl+C).");
Thread.Sleep(Timeout.Infinite);
return 0;
