// The game host: starts the mod as the loader does, then runs one command a line from standard input.
using System;
using System.Linq;

var host = new GameHost.Host();
Console.Write(host.Start(args.Contains("--pcvr")));
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    Console.Write(host.Run(line));
