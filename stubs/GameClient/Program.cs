// Stand-in for the game client (MassiClient.exe): prints the arguments the patcher started it with
// and runs until its window is closed.
using System;
using System.Threading;

Console.WriteLine("MassiClient stand-in, arguments: " + string.Join(" ", args));
Thread.Sleep(Timeout.Infinite);
