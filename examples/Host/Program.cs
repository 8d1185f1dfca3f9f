// Plays Unity's part: a GameObject with a hosting Game and one with a Game joining it on this machine,
// Start, then Update 60 times a game second and OnDestroy, called by name as Unity calls them.
// Usage: dotnet run --project examples/Host -- SECONDS [KEY ...]   (the keys, KeyCode names, are held by the host's player)
using System;
using System.Globalization;
using System.Linq;
using Cerwars;
using Cerwars.Unity;
using UnityEngine;

const string JoinAddress = "127.0.0.1";
var seconds = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 10;
var keys = args.Skip(1).Select(Enum.Parse<KeyCode>).ToArray();
static string Worms(World w) => w == null ? "(no world yet)" : string.Join(", ", w.Worms.Select(o => $"{o.Name} hp {o.Hp} kills {o.Kills} at ({o.P.X:0},{o.P.Y:0})"));

var hostObject = new GameObject("Host");
var host = hostObject.AddComponent<Game>();
host.Name = "Host";
host.Port = 0;
hostObject.SendMessage("Start");
var joinObject = new GameObject("Joined");
var joined = joinObject.AddComponent<Game>();
joined.Name = "Guest";
joined.Join = JoinAddress;
joined.Port = host.Net.Port;
joinObject.SendMessage("Start");
Input.mousePosition = new Vector3(Screen.width * .75f, Screen.height * .55f, 0);
Console.WriteLine($"Hosting on UDP port {host.Net.Port}; the host holds: {string.Join(" ", keys)}");
for (var frame = 1; frame <= seconds * 60; frame++)
{
    Time.deltaTime = 1 / 60f;
    Time.unscaledTime = frame / 60f;
    Input.Held.UnionWith(keys);
    hostObject.SendMessage("Update");
    Input.Held.Clear();
    joinObject.SendMessage("Update");
    if (frame % 60 != 0) continue;
    Console.WriteLine($"{frame / 60,3} s  host:   {Worms(host.Net.World)}");
    Console.WriteLine($"       joined: {Worms(joined.Net.World)}");
    Console.WriteLine($"       meshes drawn {Graphics.Drawn.Count}, quads {host.Renderer.Quads} (joined {joined.Renderer.Quads}), clips played {AudioSource.Played.Count}: {string.Join(", ", AudioSource.Played.Select(p => p.clip.name).Distinct())}");
    Graphics.Drawn.Clear();
    AudioSource.Played.Clear();
}
hostObject.SendMessage("OnDestroy");
joinObject.SendMessage("OnDestroy");
