// The host's part, which the game and BepInEx play for real: load the plug-ins, start the network
// as a server or a client, run frames about 20 times a second and run each console line typed.
//   server  --port N --world NAME
//   client  --connect 127.0.0.1:N --name NAME --id ID [--worlds A,B]
//   webhook --port N                    (the Discord stand-in)
// --plugins DIR loads the plug-ins from DIR instead of BepInEx/plugins beside the program.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

string mode = args.Length > 0 ? args[0] : "";
var opts = new Dictionary<string, string>();
for (int i = 1; i + 1 < args.Length; i += 2) opts[args[i].TrimStart('-')] = args[i + 1];
string Opt(string key, string fallback = null) =>
    opts.TryGetValue(key, out string v) ? v : fallback ?? throw new ArgumentException("missing --" + key);

if (mode == "webhook")
{
    new DiscordWebhook(int.Parse(Opt("port")), body => System.Console.WriteLine("webhook: " + body)).Start();
    System.Console.WriteLine("webhook: listening on http://127.0.0.1:" + Opt("port") + "/");
}
else if (mode == "server" || mode == "client")
{
    ZNet.m_openServer = mode == "server";
    if (ZNet.m_openServer)
    {
        ZNet.m_port = int.Parse(Opt("port"));
        ZNet.m_world = Opt("world");
    }
    else
    {
        string[] connect = Opt("connect").Split(':');
        ZNet.m_serverHost = connect[0];
        ZNet.m_port = int.Parse(connect[1]);
        ZNet.m_playerName = Opt("name");
        ZNet.m_hostName = Opt("id");
        StartPlayer(Opt("worlds", "").Split(',', StringSplitOptions.RemoveEmptyEntries));
    }
    Command("printseeds", a => Say("world seed: " + ZNet.instance.GetWorldName()));
    Chainloader.LoadPlugins(Opt("plugins", Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins")));
    new GameObject("_NetScene").AddComponent<ZNet>();
}
else
{
    System.Console.WriteLine("usage: server --port N --world NAME | client --connect HOST:PORT --name NAME --id ID [--worlds A,B] | webhook --port N");
    return 1;
}

// Lines typed are run on the main thread; `quit` ends the program, a closed input does not.
var lines = new ConcurrentQueue<string>();
new Thread(() => { string l; while ((l = System.Console.ReadLine()) != null) lines.Enqueue(l.Trim()); }) { IsBackground = true }.Start();
Stopwatch clock = Stopwatch.StartNew();
while (true)
{
    Thread.Sleep(50);
    Time.time = (float)clock.Elapsed.TotalSeconds;
    while (lines.TryDequeue(out string line))
    {
        if (line == "quit") return 0;
        try { if (line.Length > 0) Console.instance.TryRunCommand(line); }
        catch (Exception e) { Say("error: " + e.Message); }
    }
    ZNet.instance?.Update();
}

static void Say(string text) => Console.instance.AddString(text);

static void Command(string name, Action<string[]> run) =>
    new Terminal.ConsoleCommand(name, "", a => run(a.Args), false, false, false, false, false, false, null, false, false, true);

static Vector3 At(string[] a, int i) => new Vector3(float.Parse(a[i]), float.Parse(a[i + 1]), float.Parse(a[i + 2]));

// The client's game: a local player, its profile's known worlds and the console commands that change its state.
static void StartPlayer(string[] worlds)
{
    Player p = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    Game.instance = new Game();
    Game.instance.m_playerProfile.m_playerStats.Add(new PlayerProfile.PlayerStats { m_knownWorlds = worlds.ToDictionary(w => w, w => 0f) });
    Command("god", a => Say("god mode: " + (p.m_godMode = !p.m_godMode)));
    Command("ghost", a => Say("ghost mode: " + (p.m_ghostMode = !p.m_ghostMode)));
    Command("fly", a => Say("debug fly: " + (p.m_debugFly = p.m_flying = !p.m_debugFly)));
    Command("debugmode", a => Say("debug mode: " + (p.m_debugMode = !p.m_debugMode)));
    Command("nocost", a => Say("no placement cost: " + (p.m_noPlacementCost = !p.m_noPlacementCost)));
    Command("dungeon", a => Say("in a dungeon: " + (p.m_interior = !p.m_interior)));
    Command("attack", a => { p.m_currentAttack = new Attack { m_startTime = Time.time, m_duration = 1f }; Say("attacking for 1 s"); });
    Command("emote", a => Say("emote " + a[1] + (p.StartEmote(a[1]) ? " started" : " refused")));
    Command("altar", a => { new GameObject("altar").AddComponent<OfferingBowl>().transform.position = At(a, 1); Say("altar placed"); });
    Command("build", a =>
    {
        p.m_selectedPiece = new GameObject(a[1]).AddComponent<Piece>();
        p.m_placementGhost ??= new GameObject(a[1] + "(Clone)");
        p.m_placementGhost.transform.position = At(a, 2);
        p.UpdatePlacementGhost();
        Say("placement: " + p.m_placementStatus);
    });
}
