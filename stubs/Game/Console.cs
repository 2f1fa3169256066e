// Stand-in for the host game's developer console. Commands registered with AddCommand go into the
// current command context (the top of the context stack) and run when the host types them.
// Host-facing: CommandConsole.Run(string line) runs a typed line ("name arg1 arg2");
// CommandConsole.lines holds what was logged; SetVisible(bool) shows or hides the console.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CommandConsole : MonoBehaviour
{
    public class Command
    {
        public string name;
        public Action<string[]> callback;
        public bool cheat;
    }

    public class CommandState
    {
        public Dictionary<string, Command> commands = new Dictionary<string, Command>();
        public List<Command> commandList = new List<Command>();
        public bool commandListDirty;
    }

    public static CommandConsole instance;
    public static readonly List<string> lines = new List<string>();
    static bool visible;
    private Stack<CommandState> states = new Stack<CommandState>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { instance = this; states.Push(new CommandState()); }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsConsoleVisible() { return visible && instance != null; }
    public static void SetVisible(bool show) { visible = show; }

    public static void Log(string message) { lines.Add(message); Debug.Log(message); }

    public static void AddCommand(string name, Action<string[]> callback, bool cheat)
    {
        if (instance == null || instance.states.Count == 0) return;
        CommandState state = instance.states.Peek();
        Command command;
        if (state.commands.TryGetValue(name, out command)) { command.callback += callback; return; }
        command = new Command { name = name, callback = callback, cheat = cheat };
        state.commands.Add(name, command);
        state.commandList.Add(command);
        state.commandListDirty = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CommandContextPush() { states.Push(new CommandState()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CommandContextPop() { if (states.Count > 1) states.Pop(); }

    /// Runs a typed line: the first word names the command, searched from the top context down.
    public static bool Run(string line)
    {
        string[] words = (line ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (instance == null || words.Length == 0) return false;
        lines.Add("> " + line);
        foreach (CommandState state in instance.states)
        {
            Command command;
            if (!state.commands.TryGetValue(words[0], out command) || command.callback == null) continue;
            string[] args = new string[words.Length - 1];
            Array.Copy(words, 1, args, 0, args.Length);
            command.callback(args);
            return true;
        }
        Log("Unknown command: " + words[0]);
        return false;
    }
}
