// The start: does the host's part and no more. The stand-in loader runs the save-isolation patcher
// (unless --no-patcher is given) and loads the plug-in; the stand-in world hosts a new save slot in a
// folder of its own, routes to the moon, lands, walks the local player in through the main entrance,
// runs frames until the run is on and the director has spawned, then leaves: the lever stays locked
// while the crew is inside, so the local player spends its lives, and with the whole crew dead the
// ship leaves by itself.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using TheFinalQuota;
using TheFinalQuota.Patcher;
using TMPro;
using UnityEngine;

var moon = args.FirstOrDefault(arg => !arg.StartsWith("--")) ?? "Experimentation";
var folder = Path.Combine(Path.GetTempPath(), "tfq-example-" + Guid.NewGuid().ToString("N"));
StandInWorld.UseSaveFolder(folder);
StandInLoader.Run(args.Contains("--no-patcher") ? Type.EmptyTypes : new[] { typeof(SaveIsolation) }, new[] { typeof(Plugin).Assembly });
var world = StandInWorld.Build(folder);
string Hud() => GameObject.Find("TFQ HUD")?.GetComponent<TextMeshProUGUI>()?.text ?? "(no overlay)";

world.Route(moon);
world.Frames(30);
world.Land();
world.RunUntil(() => Director.Ready || Director.PreparationFailed, 60 * 100);
world.EnterBuilding();
world.RunUntil(() => Arena.Instance != null && Arena.Instance.Running && RoundManager.Instance.SpawnedEnemies.Count > 0, 60 * 120);
world.Frames(30);
Console.WriteLine("HUD:\n" + Hud());
Console.WriteLine("Enemies: " + string.Join(", ", RoundManager.Instance.SpawnedEnemies.Select(enemy => enemy.GetType().Name)));
world.Lever.LeverAnimation();
Console.WriteLine("Lever: " + HUDManager.Instance.tipsPanelBody.text);
for (int life = 0; life < 10 && Arena.Instance.Running; life++)
{
    world.Local.KillPlayer(Vector3.zero);
    world.Frames(60 * 9);
}
Console.WriteLine("Ship back in orbit by itself: " + world.RunUntil(() => world.Round.inShipPhase, 60 * 30));
world.Frames(30);
Console.WriteLine("HUD back in orbit:\n" + Hud());
