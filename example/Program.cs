// The start command: does the host's part for the plug-in (Host), plays three seconds of "Level 1" and prints what the
// matrix changed. Usage: dotnet run --project example -- CONFIG_FOLDER [STR DEX CON INT Force Resistance]
using System;
using System.Globalization;
using System.Linq;
using Renrozo.AttributeMatrix.Example;

var attributes = args.Length >= 7 ? args.Skip(1).Take(6).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray() : new float[] { 5, 5, 10, 10, 5, 5 };
using var host = new Host(args.Length > 0 ? args[0] : "config");
host.Start();
host.EnterLevel(0, attributes);
host.Run(3);
var saved = new GameData(host.Progress);
Console.WriteLine($"Maximum HP: {saved.maxHealth} from the game, {host.Progress.maxHealth} with the matrix");
Console.WriteLine($"Maximum mana: {saved.maxMana} from the game, {host.Progress.maxMana} with the matrix");
Console.WriteLine($"Eye of Secrets radius: {host.Eye.auraCollider.radius}");
