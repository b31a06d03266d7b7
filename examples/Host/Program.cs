// The start: `host [PORT]` hosts a game on this machine, `join ADDRESS PORT` joins one. Frames run in
// real time; each typed line is taken between two frames (see Game.Do for the commands).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

bool host = args.Length == 0 || args[0] == "host";
string address = host ? "127.0.0.1" : args[1];
ushort port = ushort.Parse(host ? (args.Length > 1 ? args[1] : "7777") : args[2]);
var game = new Game();
game.Boot(host, address, port);

var typed = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) typed.Add(line);
    typed.Add("quit");
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0;
while (!game.Over)
{
    if (!game.Busy && typed.TryTake(out string line)) game.Do(line);
    double now = clock.Elapsed.TotalSeconds;
    game.Frame((float)Math.Min(0.1, now - last));
    last = now;
    Thread.Sleep(Math.Max(0, 16 - (int)((clock.Elapsed.TotalSeconds - now) * 1000)));
}
