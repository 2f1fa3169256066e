/*
 * Keeps one shared set of timed effects for a single owning player: a fixed invasion timer that
 * slows and darkens the view, and a wither timer that deals periodic damage. It also keeps a list
 * of registered boss mobs. Tick counts the timers down with a clamped step, deals damage once per
 * accumulated second and drops dead bosses. Draw renders the vignette, the status panels and a
 * health bar for the nearest boss in range. Two Harmony patches read this state: one scales
 * PotionRuntime.Speed, the other makes a Wither-kind mob at half health or less refuse Projectile
 * damage.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle {
/// <summary>Separate mob-effect state.</summary>
internal static class Lucky127Status {
    /// <summary>
    /// The only player the timers apply to; the other members compare every incoming player against
    /// it.
    /// </summary>
    private static ENT_Player owner;
    private static float invasion;
    private static float wither;
    private static float pulse;
    private static Texture2D vignette;
    private static readonly List<LuckyMobEntity> bosses = new List<LuckyMobEntity>();

    internal static void Register(LuckyMobEntity boss) { if (boss != null && !bosses.Contains(boss)) bosses.Add(boss); }
    /// <summary>
    /// Overwrites any remaining time with a flat 30 seconds rather than adding to it.
    /// </summary>
    internal static void Invasion(ENT_Player player) { owner = player; invasion = 30; }
    /// <summary>
    /// Keeps the longer duration, so a 5 s call while 12 s remain leaves 12 s. If a different
    /// player calls this, all effects are wiped first so that player does not inherit the previous
    /// owner's timers.
    /// </summary>
    internal static void Wither(ENT_Player player, float seconds) { if (owner != player) { ClearEffectsOnly(null); owner = player; } wither = Mathf.Max(wither, seconds); }
    /// <summary>
    /// Returns a multiplier of 0.6 for the owner during invasion unless godmode is on, and 1
    /// otherwise.
    /// </summary>
    internal static float Speed(ENT_Player player) { return owner == player && invasion > 0 && !player.GetGodmode() ? 0.6f : 1f; }

    /// <summary>
    /// With a null player the effects are always cleared; with a non-null player they are cleared
    /// only when there is no owner or that player is the owner. The boss list is left intact.
    /// </summary>
    internal static void ClearEffectsOnly(ENT_Player player) {
        if (player != null && owner != null && owner != player) return;
        owner = null;pulse = 0;wither = 0;invasion = 0;
    }
    internal static void Clear() { ClearEffectsOnly(null); bosses.Clear(); }

    internal static void Tick(ENT_Player player, float delta) {
        // Effects are dropped when the ticking player is gone or dead, or when a different player
        // is ticking.
        if (player == null || player.dead || (owner != null && owner != player)) ClearEffectsOnly(null);
        // Each tick takes at most 0.2 s off the timers and the pulse, so a long frame hitch cannot
        // consume a whole second at once; a negative delta counts as zero.
        float step = Mathf.Clamp(delta, 0f, 0.2f);
        invasion = Mathf.Max(0f, invasion - step);
        wither = Mathf.Max(0f, wither - step);
        if (owner != null && wither > 0f && !owner.dead && !owner.GetGodmode()) {
            pulse += step;
            // Subtracting 1 keeps the remainder, so one hit lands per accumulated second. Each hit
            // is a twentieth of max health, so maxHealth 100 loses 5 per second.
            if (pulse >= 1f) {
                pulse -= 1f;
                float amount = owner.maxHealth / 20f;
                Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(amount, "wither",
                    new List<string> { "enemy", "bypass_shield" }, null);
                info.position = owner.transform.position;
                info.direction = Vector3.zero;
                info.force = Vector3.zero;
                owner.Damage(info);
            }
        } else pulse = 0f;
        // Iterating backwards lets RemoveAt run without skipping entries.
        for (int i=bosses.Count-1;i>=0;i--) if (bosses[i]==null || bosses[i].dead) bosses.RemoveAt(i);
    }

    internal static void Draw(ENT_Player player, float topPixels = 8f) {
        if (player == null || player.dead) return;
        // GUI state is restored in finally, so later OnGUI drawing is unaffected even if this code
        // throws.
        Matrix4x4 oldMatrix=GUI.matrix;Color oldColor=GUI.color;int oldDepth=GUI.depth;
        try {
            GUI.matrix=Matrix4x4.identity;GUI.color=Color.white;
            if (owner == player && invasion > 0 && !player.GetGodmode()) {
                // Built once and cached. Alpha is 0 within a quarter radius of the centre, then
                // rises until it reaches 0.94 at about 0.92 of the radius, and stays at 0.94 out
                // to the corners.
                if (vignette == null) {
                    vignette = new Texture2D(128,128,TextureFormat.RGBA32,false){name="Lucky temporary blindness",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
                    Color[] pixels=new Color[128*128];
                    for (int py=0;py<128;py++) for (int x=0;x<128;x++) {
                        float d=Vector2.Distance(new Vector2(x,py),Vector2.one*64f)/64f;
                        pixels[py*128+x]=new Color(0,0,0,Mathf.Clamp01((d-.25f)*1.5f)*.94f);
                    }
                    vignette.SetPixels(pixels);vignette.Apply(false,true);
                }
                // During the last second the alpha follows the timer, so 0.5 s left draws the
                // vignette half opaque.
                GUI.depth=100;GUI.color=new Color(1,1,1,Mathf.Min(1,invasion));
                GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),vignette);GUI.color=Color.white;
            }
            // The scale tracks screen height over 540, clamped to the range 1 to 3, and is capped
            // by width over 270. At 1920x1080 this gives min(2, 7.1) = 2. Dividing topPixels by
            // the scale keeps the offset in screen pixels.
            float scale = Mathf.Min(Mathf.Clamp(Screen.height/540f,1f,3f), Screen.width/270f);
            float y=topPixels/scale;
            GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,new Vector3(scale,scale,1));GUI.depth=-21;
            // The panels ignore godmode, while the vignette and the slowdown do not.
            if (owner == player && invasion > 0) { Panel(ref y,"lucky127_status_blindness",ModText.Russian?"Слепота":"Blindness",invasion); Panel(ref y,"status_slowness",ModText.Russian?"Замедление":"Slowness",invasion); }
            if (owner == player && wither > 0) Panel(ref y,"lucky127_status_wither",ModText.Russian?"Иссушение":"Wither",wither);
            GUI.matrix=Matrix4x4.identity;
            // 4096 is a squared distance, so only bosses within 64 units get a bar.
            LuckyMobEntity nearest=null;float best=4096;
            foreach (var boss in bosses) if (boss != null && !boss.dead) {
                float sq=(boss.transform.position-player.transform.position).sqrMagnitude; if (sq<best){best=sq;nearest=boss;}
            }
            if (nearest != null) {
                // The matrix is reset first, so the bar is in raw pixels: at most 364 wide or 75%
                // of the screen, and centred.
                float w=Mathf.Min(364,Screen.width*.75f), left=(Screen.width-w)*.5f, top=35;
                MinecraftUi.Text(new Rect(left,top-22,w,20),ModText.Russian?"Визер":"Wither",2,true);
                MinecraftUi.Fill(new Rect(left-2,top-2,w+4,12),Color.black);
                MinecraftUi.Fill(new Rect(left,top,w,8),new Color(.2f,.04f,.22f));
                MinecraftUi.Fill(new Rect(left,top,w*Mathf.Clamp01(nearest.health/nearest.maxHealth),8),new Color(.65f,.15f,.72f));
            }
        } finally { GUI.matrix=oldMatrix;GUI.color=oldColor;GUI.depth=oldDepth; }
    }
    /// <summary>
    /// Draws one panel at the left edge and moves y down 34 scaled units: 32 for the panel and 2
    /// for the gap.
    /// </summary>
    private static void Panel(ref float y,string icon,string text,float seconds) {
        MinecraftUi.Sprite(new Rect(8,y,120,32),"status_panel");
        MinecraftUi.Sprite(new Rect(14,y+7,18,18),icon);
        MinecraftUi.Text(new Rect(36,y+5,86,10),text);
        MinecraftUi.Text(new Rect(36,y+17,86,10),PotionRules.DurationText(seconds),1,false,new Color(.67f,.67f,.67f));
        y+=34;
    }

    internal static void Dispose() {
        Clear();
        if (vignette != null) UnityEngine.Object.Destroy(vignette);
        vignette = null;
    }
}

[HarmonyPatch(typeof(PotionRuntime),"Speed")]
internal static class Lucky127SlowPatch {
    private static void Postfix(ENT_Player player,ref float __result) {
        if (player != null) __result *= Lucky127Status.Speed(player);
    }
}

[HarmonyPatch(typeof(LuckyMobEntity),"Damage")]
internal static class Lucky127WitherArmorPatch {
    /// <summary>
    /// Returning true runs the original Damage. Returning false skips it and reports false, which
    /// happens only for the Wither kind at half health or less when the type is "Projectile" in any
    /// letter case.
    /// </summary>
    private static bool Prefix(LuckyMobEntity __instance,Damageable.DamageInfo info,ref bool __result) {
        if (__instance.Kind != LuckyMobKind.Wither || __instance.health > __instance.maxHealth*.5f || info == null) {
            return true;
        }
        if (!string.Equals(info.type,"Projectile",StringComparison.OrdinalIgnoreCase)) return true;
        __result=false;return false;
    }
}
}
