// Stand-in for the game's own types, written from the plug-in's calls: the console, the local
// player and its states, placement, offering bowls, the centre message and the player profile.
// Not the game; the host program plays the game's part with these.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        private readonly Action<ConsoleEventArgs> _action;

        // Registers the command by name; the flags steer checks of the game's that this stand-in does not make.
        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action, bool isCheat, bool isNetwork,
            bool onlyServer, bool isSecret, bool allowInDevBuild, bool remoteCommand, object optionsFetcher,
            bool alwaysRefreshTabOptions, bool onlyAdmin, bool allowInDedicated)
        {
            _action = action;
            commands[command] = this;
        }

        public void Run(ConsoleEventArgs args) => _action(args);
    }

    // Runs the command named by the first word.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out ConsoleCommand cmd)) cmd.Run(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("unknown command: " + args[0]);
    }

    public void AddString(string text) => System.Console.WriteLine(text);
}

public class Console : Terminal
{
    public static Console instance = new Console();
}

// No input device on these hosts: no button is ever held.
public static class ZInput
{
    public static bool GetButton(string name) => false;
}

public class Attack
{
    public float m_startTime, m_duration;

    public float EndTime => m_startTime + m_duration;

    public bool IsDone() => Time.time >= EndTime;
}

public class Character : MonoBehaviour
{
    public bool m_flying;
    public bool m_interior;

    public bool InInterior() => m_interior;
}

public class Humanoid : Character
{
    public Attack m_currentAttack;

    public bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    public float GetTimeSinceLastAttack() => m_currentAttack == null ? float.MaxValue : Time.time - m_currentAttack.EndTime;
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid }

    public static Player m_localPlayer;
    public bool m_godMode, m_ghostMode, m_debugFly, m_debugMode, m_noPlacementCost;
    public PlacementStatus m_placementStatus;
    public GameObject m_placementGhost;
    public Piece m_selectedPiece;

    public Piece GetSelectedPiece() => m_selectedPiece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartEmote(string emote) => true;

    // The game's own check finds nothing in the way here, so an active ghost is valid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost()
    {
        m_placementStatus = m_placementGhost != null && m_placementGhost.activeSelf ? PlacementStatus.Valid : PlacementStatus.Invalid;
    }
}

public class Piece : MonoBehaviour
{
}

public class OfferingBowl : MonoBehaviour
{
}

public class MessageHud
{
    public enum MessageType { Center }

    public static MessageHud instance = new MessageHud();

    public void ShowMessage(MessageType type, string text, int amount, object icon, bool flag1, bool flag2)
    {
        System.Console.WriteLine("[" + type + "] " + text);
    }
}

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
    }

    public List<PlayerStats> m_playerStats = new List<PlayerStats>();
}

public class Game
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}
