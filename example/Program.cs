// The start. It plays the host's part and no more: it points the loader's and the engine's
// folders at a working folder, loads the plug-in through the loader stand-in with the game at its
// main menu, and reads one plain command a line from standard input (play presses the game's Play).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using MineKnuckle;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// Printed once at start-up, and returned by Run for any first word it does not know, so a typo
    /// shows the command list again.
    /// </summary>
    public const string Help = "commands: play | frames N | press|hold|release KEY (a KeyCode, or a game button such as Hand-Right) | "
        + "turn YAW PITCH | mouse X Y | click X Y | scroll DY | console LINE | inv | blocks [RADIUS] | quit";

    /// <summary>
    /// Set only by Start, so Play and any "play" command need Start to have run first.
    /// </summary>
    public static UI_GamemodeScreen Screen { get; private set; }
    public static List<BaseUnityPlugin> Plugins { get; private set; }

    /// Loads the plug-in afresh under folder, with the game at its main menu.
    public static void Start(string folder)
    {
        EngineHost.Reset();
        CL_GameManager.HostReset();
        Directory.CreateDirectory(folder);
        EngineHost.SetRoot(folder);
        Paths.SetRoot(folder);
        Plugins = Chainloader.Load(typeof(MineKnucklePlugin).Assembly);
        Screen = MenuManager.Boot();
        // Start returns only after two frames have run on the freshly booted menu.
        EngineHost.RunFrames(2);
    }

    /// Presses the game's Play, then runs a few frames.
    public static void Play()
    {
        Screen.LoadGamemode();
        EngineHost.RunFrames(5);
    }

    /// Runs one command line and returns what it prints.
    public static string Run(string line)
    {
        // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps between
        // runs of it: "  hold   W " gives ["hold", "W"].
        string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        // Everything after the first word, with its inner spacing kept, for the console command:
        // "console give  x" gives "give  x".
        string rest = line.Trim().Substring(words[0].Length).Trim();
        switch (words[0].ToLowerInvariant())
        {
            case "play": Play(); return "";
            // With no count one frame runs; a count that int.Parse rejects throws, and Main
            // reports it as a bad command.
            case "frames": EngineHost.RunFrames(words.Length > 1 ? int.Parse(words[1]) : 1); return "";
            // Down for one step, then up for one step, so the game sees a single press. A missing
            // key word throws IndexOutOfRangeException, which Main reports.
            case "press": Set(words[1], true); EngineHost.Step(); Set(words[1], false); EngineHost.Step(); return "";
            case "hold": Set(words[1], true); EngineHost.Step(); return "";
            case "release": Set(words[1], false); EngineHost.Step(); return "";
            // Two frames run, so the look change is applied before the next command.
            case "turn": InputManager.SetLook(new Vector2(Number(words[1]), Number(words[2]))); EngineHost.RunFrames(2); return "";
            case "mouse": Input.SetMousePosition(Gui(words)); EngineHost.Step(); return "";
            case "click":
                Input.SetMousePosition(Gui(words));
                // The click point stays in GUI coordinates (y down), while the mouse position
                // above is flipped by Gui.
                EngineHost.Click(new Vector2(Number(words[1]), Number(words[2])));
                EngineHost.RunFrames(3);
                return "";
            case "scroll": Input.SetScroll(new Vector2(0f, Number(words[1]))); EngineHost.Step(); return "";
            case "console": CommandConsole.Run(rest); EngineHost.Step(); return "";
            case "inv": return Inventory();
            case "blocks": return Blocks(words.Length > 1 ? Number(words[1]) : 8f);
            default: return Help;
        }
    }

    /// <summary>
    /// Invariant culture, so "0.5" parses the same whatever the machine's locale.
    /// </summary>
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// A GUI point (y down from the top) as a screen mouse position (y up from the bottom).
    static Vector3 Gui(string[] words) => new Vector3(Number(words[1]), UnityEngine.Screen.height - Number(words[2]), 0f);

    static void Set(string name, bool down)
    {
        // A game button name is tried before a KeyCode. The KeyCode match ignores case, and an
        // unknown name makes Enum.Parse throw.
        if (InputManager.GetButton(name) != null) InputManager.SetButton(name, down);
        else
        {
            KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            Input.SetKey(key, down);
            // TypeKey runs only on the way down, so a press or hold types the key once.
            if (down) EngineHost.TypeKey(key);
        }
    }

    static string Describe(Item item) => item == null ? "(empty)"
        : item.prefabName + (StackData.HasCount(item) ? " x" + StackData.Count(item) : "");

    static string Inventory()
    {
        // Qualified with global:: because the method's own name, Inventory, hides the type here.
        global::Inventory inventory = global::Inventory.instance;
        if (inventory == null) return "no inventory (no run)";
        var text = new StringBuilder();
        for (int i = 0; i < inventory.itemHands.Length; i++)
            text.AppendLine("hand " + i + ": " + Describe(inventory.itemHands[i].currentItem));
        foreach (Item item in inventory.bagItems) text.AppendLine("bag: " + Describe(item));
        return text.ToString();
    }

    static string Blocks(float radius)
    {
        ENT_Player player = ENT_Player.GetPlayer();
        if (player == null) return "no player (no run)";
        Vector3 origin = player.transform.position;
        // Every MineBlock in the scene is checked on each call; the radius is inclusive and the
        // nearest block is listed first.
        var near = UnityEngine.Object.FindObjectsByType<MineBlock>(FindObjectsSortMode.None)
            .Where(b => Vector3.Distance(b.transform.position, origin) <= radius)
            .OrderBy(b => Vector3.Distance(b.transform.position, origin));
        var text = new StringBuilder();
        foreach (MineBlock block in near)
            text.AppendLine(block.Kind + " at cell " + block.Cell.X + "," + block.Cell.Y + "," + block.Cell.Z
                + " (" + Vector3.Distance(block.transform.position, origin).ToString("0.0", CultureInfo.InvariantCulture) + " m)");
        return text.Length == 0 ? "no blocks within " + radius + " m" : text.ToString();
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        // A relative folder is made absolute against the current directory; with no argument it is
        // "run".
        Host.Start(Path.GetFullPath(args.Length > 0 ? args[0] : "run"));
        Console.WriteLine(Host.Help);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Only the exact lowercase word ends the loop; "QUIT" reaches Run, which returns the
            // help text.
            if (line.Trim() == "quit") break;
            // A failing command prints its message and the loop reads the next line. TrimEnd drops
            // the newline that AppendLine leaves at the end.
            try { string output = Host.Run(line); if (output.Length > 0) Console.WriteLine(output.TrimEnd()); }
            catch (Exception e) { Console.WriteLine("bad command: " + e.Message); }
        }
        // End of input also ends the loop, with the same exit code 0.
        return 0;
    }
}
