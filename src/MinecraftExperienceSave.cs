/*
 * Stores the experience total next to each game save and puts it back on load. A postfix on
 * SaveDataIntoClass writes the current total to a file named by a SHA-256 hash of the filled
 * SaveData. The load patch gets the total for the SaveData being loaded before the original method
 * runs, then loads it into MinecraftExperience after that method finishes. Prepare can read the
 * value ahead of time; BeginLoad then uses that value once instead of reading the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle
{
    internal static class MinecraftExperienceSave
    {
        private static ENT_Player owner;
        private static bool pending;
        private static int pendingTotal;
        /// <summary>
        /// Binding a different player object restarts the counters at zero; binding the same object
        /// again keeps them.
        /// </summary>
        internal static void Bind(ENT_Player player) { if(!ReferenceEquals(owner, player)) { owner = player; MinecraftExperience.Reset(); } }
        internal static void Prepare(CL_SaveManager.SaveState state, CL_SaveManager.SessionSave session)
        {
            // Prefers the session's player data and falls back to the state's; with neither, the
            // pending total is zero.
            var player = session != null && session.playerSave != null ? session.playerSave.playerData : (state == null ? null : state.playerData);
            pendingTotal = player == null ? 0 : Read(player);
            pending = true;
        }
        private static string PathFor(object snapshot)
        {
            string fingerprint;
            // The name is the lowercase hex of the hash, so only a snapshot that serializes to the
            // same canonical JSON finds the same file.
            using(var sha = SHA256.Create()) fingerprint = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(HungerSave.CanonicalJson(JsonUtility.ToJson(snapshot))))).Replace("-", "").ToLowerInvariant();
            return Path.Combine(Application.persistentDataPath, "MineKnuckle", "Experience", fingerprint + ".txt");
        }
        internal static void Save(object snapshot, ENT_Player player)
        {
            // Nothing is written when the plugin is missing or disabled, or when there is no
            // player.
            if(MineKnucklePlugin.Instance == null || !MineKnucklePlugin.Instance.ModEnabled || player == null) return;
            Bind(player);
            try { string path = PathFor(snapshot); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, MinecraftExperience.Total.ToString(CultureInfo.InvariantCulture)); }
            catch(Exception exception) { MineKnucklePlugin.Instance.Error("save experience", exception); }
        }
        private static int Read(object snapshot)
        {
            // A missing or unparsable file gives 0, and a negative stored value is raised to 0.
            try { string path = PathFor(snapshot); int value; return File.Exists(path) && int.TryParse(File.ReadAllText(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? Math.Max(0, value) : 0; }
            catch(Exception exception) { if(MineKnucklePlugin.Instance != null) MineKnucklePlugin.Instance.Error("load experience", exception); return 0; }
        }
        internal static int BeginLoad(object snapshot)
        {
            int value = pending ? pendingTotal : Read(snapshot);
            pending = false; pendingTotal = 0;
            return value;
        }
        internal static void Restore(ENT_Player player, int total) { owner = player; MinecraftExperience.Load(total); }
    }

    [HarmonyPatch(typeof(ENT_Player.SaveData), "SaveDataIntoClass")]
    internal static class MinecraftExperienceSavedPatch
    {
        private static void Postfix(ENT_Player.SaveData __instance, ENT_Player __0) { MinecraftExperienceSave.Save(__instance, __0); }
    }

    [HarmonyPatch(typeof(ENT_Player.SaveData), "LoadDataIntoPlayer")]
    internal static class MinecraftExperienceLoadedPatch
    {
        /// <summary>
        /// Harmony's __state carries the total read here to the postfix, which applies it after the
        /// original method.
        /// </summary>
        private static void Prefix(ENT_Player.SaveData __instance, out int __state) { __state = MinecraftExperienceSave.BeginLoad(__instance); }
        private static void Postfix(ENT_Player __0, int __state) { MinecraftExperienceSave.Restore(__0, __state); }
    }
}
