// Stand-in for launching the game with BepInEx (not the real game): `dotnet run --project stubs/Host [-- --seconds N]`.
using System;
using System.Globalization;
using System.IO;
using BotanyPotsHost;
using UnityEngine;

float seconds = 5;
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--seconds") seconds = float.Parse(args[i + 1], CultureInfo.InvariantCulture);
int errors = 0;
Application.logMessageReceived += (message, trace, type) => { if (type != LogType.Log && type != LogType.Warning) errors++; };
var game = GameStart.Launch(Path.Combine(Directory.GetCurrentDirectory(), "run"));
game.Run(seconds);
Console.WriteLine($"Ran {seconds} s of game time; {errors} error(s) logged.");
return errors == 0 ? 0 : 1;
