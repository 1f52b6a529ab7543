// Stand-in for the game and its plugin loader: `dotnet run --project stubs/Host -- <game folder>`.
// Loads the plugin from Versus.dll, then carries out one action a line from standard input until
// quit or the end of input.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Stubs;

var folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
var plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Versus.dll"));
var host = GameHost.Start(folder, plugin);
Console.WriteLine($"Game started in {host.GameFolder}; score service at {host.Server.Url}");

// Input is read on its own thread so the frames go on while the player thinks.
var lines = new System.Collections.Concurrent.BlockingCollection<string>();
new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
while (true)
{
    host.Frame();
    if (lines.TryTake(out var line, 10))
    {
        Console.WriteLine($"> {line}");
        if (!host.Execute(line)) break;
    }
    else if (lines.IsCompleted) break;
}
host.Exit();
Console.WriteLine("Game closed.");
return 0;
