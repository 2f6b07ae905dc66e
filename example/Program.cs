using System;
using RocketGame.Example;

// The start: the host's part for the seats; each line of standard input is a command (see Host.Usage).
var host = new Host(args.Length > 0 ? int.Parse(args[0]) : 2);
for (var i = 0; i < host.Borders.Length; i++)
    Console.WriteLine($"seat {i} borders: left={host.Borders[i][0].activeSelf} right={host.Borders[i][1].activeSelf}");

string line;
while ((line = Console.ReadLine()) != null)
    Console.WriteLine(host.Run(line));
