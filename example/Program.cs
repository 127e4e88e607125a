// The host's part: loads the plug-in the way BepInEx does, reaches the airport, then plays the
// player's part from commands read on standard input, one a line (see README.md).
using System;
using System.IO;
using GameSide;
using PeakAtlas;

PlayerDriver.Boot(Path.Combine(AppContext.BaseDirectory, "RoutePlanner.dll"));
// "state" ends with the route's stage, as the plug-in sees it.
PlayerDriver.Extra = () => RouteController.Active
    ? $"route: stage {RouteController.StageIndex + 1}/{RouteController.Stages.Count}, {RouteController.Current}"
    : "route: none";
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    var output = PlayerDriver.Do(line);
    if (output == PlayerDriver.QuitMarker) break;
    if (output.Length > 0) Console.WriteLine(output);
}
