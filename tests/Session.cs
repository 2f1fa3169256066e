using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using MineKnuckle;
using UnityEngine;

/// Drives the plug-in through the start's host part (example/), as a person would.
static class Session
{
    public static string Folder { get; private set; }
    public static readonly StringWriter Log = new StringWriter();
    static TextWriter console;

    public static MineKnucklePlugin Plugin => MineKnucklePlugin.Instance;

    /// Loads the plug-in afresh in a new folder (or in the given one, keeping its config).
    public static void Start(string folder = null)
    {
        if (console == null) { console = Console.Out; Console.SetOut(Log); }
        Log.GetStringBuilder().Clear();
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "mk-tests", Guid.NewGuid().ToString("N"));
        Host.Start(Folder);
    }

    public static object Private(object owner, string field) => AccessTools.Field(owner.GetType(), field).GetValue(owner);

    /// Clicks the centre of a rect given in GUI space under a uniform scale.
    public static void Click(Rect rect, float scale = 1f) =>
        Host.Run("click " + (rect.center.x * scale).ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
            + (rect.center.y * scale).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// Presses Play, picks the kit in the picker and presses its start button.
    public static void StartRun(string kit = "builder")
    {
        Host.Run("play");
        object menu = Private(Plugin, "loadout");
        Rect anchor = (Rect)AccessTools.Method(Private(menu, "playAnchor").GetType(), "Area").Invoke(Private(menu, "playAnchor"), new object[] { 1f });
        float scale = LoadoutMenu.MenuScale(Screen.width, Screen.height, StarterKits.All.Length, anchor.y);
        LoadoutMenu.RowLayout(Screen.height / scale, StarterKits.All.Length, anchor.y / scale, out float top, out float pitch);
        float left = (Screen.width / scale - 520f) / 2f;
        int index = Array.FindIndex(StarterKits.All, k => k.Id == kit);
        Click(new Rect(left + 4f, top + 44f + index * pitch + 3f, 168f, 26f), scale);
        Click(anchor);
        Host.Run("frames 90");
    }
}
