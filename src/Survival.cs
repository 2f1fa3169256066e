/*
 * Runs a food-and-saturation survival layer over the local player's health. Survival binds to one
 * ENT_Player at a time, hooking its jump event and resetting hunger, HUD vitals and timers
 * whenever the bound player changes; Tick, Damaged, Eat and the patches call Bind first so state
 * follows the current player. Tick charges exhaustion from movement and timed hunger effects, then
 * steps HungerState in fixed 0.05 s steps and turns its result into heals or starve damage.
 * Harmony patches report damage, zero the native healing rate, let hunger veto sprinting, and save
 * or restore hunger in a file named by a hash of the player's save data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle {
/// <summary>Hunger, damage hearts and their reset for one local player.</summary>
internal sealed class Survival {
    internal HungerState Hunger=new HungerState();
    internal HudVitals Vitals=new HudVitals();
    private ENT_Player owner;
    internal float HurtUntil {get;private set;}
    /// <summary>
    /// accumulator holds leftover frame time below one 0.05 s step, nextHurt throttles hurt sounds,
    /// and foodHunger and rottenHunger are the remaining seconds of timed hunger effects.
    /// </summary>
    float accumulator,nextHurt,foodHunger,rottenHunger;
    /// <summary>
    /// The rotten timer is reported while it runs because it drains faster; otherwise the ordinary
    /// food-hunger timer is shown.
    /// </summary>
    internal float FoodHungerSeconds {get{return rottenHunger>0?rottenHunger:foodHunger;}}
    internal const float RottenHungerDuration=12f;
    internal const float RottenHungerRate=1f;
    internal const float FoodHungerRate=0.1f;

    internal static bool Enabled {
        get{return MineKnucklePlugin.Instance!=null&&MineKnucklePlugin.Instance.TintEnabled;}
    }
    /// <summary>
    /// Rebinding the same player does nothing; any other player, or null, unhooks the old jump
    /// handler and discards all hunger, HUD and timer state, so saved hunger must be applied after
    /// binding, as Restore does.
    /// </summary>
    internal void Bind(ENT_Player player) {
        if(owner==player)return;
        if(owner!=null)owner._OnJump-=Jump;
        FoodRemainders.KeepOwner(player);
        owner=player;Hunger=new HungerState();Vitals=new HudVitals();accumulator=0;
        HurtUntil=nextHurt=foodHunger=rottenHunger=0;
        if(owner!=null)owner._OnJump+=Jump;
    }
    /// <summary>
    /// Sprint jumps cost 0.2 exhaustion and other jumps 0.05.
    /// </summary>
    void Jump() {
        if(Enabled&&owner!=null&&!owner.GetGodmode()&&!owner.dead)
            Hunger.Exhaust(owner.IsSprinting()?.2f:.05f);
    }
    internal void Tick(ENT_Player player,bool running) {
        Bind(player);
        if(player==null)return;
        // While paused or dead only the HUD is refreshed, with zero elapsed time, so no food is
        // spent and timers hold.
        if(!running||player.dead) {
            Vitals.Advance(0,HungerState.HeartUnits(player.health,player.maxHealth),
                Hunger.Food,Hunger.Saturation);
            return;
        }
        FoodRemainders.Tick(player);
        // Capping the frame at 0.25 s keeps a long hitch from draining a large amount of food in
        // one frame.
        float delta=Mathf.Min(Time.deltaTime,.25f);
        bool spendFood=!player.GetGodmode();
        if(foodHunger>0||rottenHunger>0) {
            // Each timer spends at most delta, and seconds covered by both bill only the rotten
            // rate: a 0.02 s frame with both running costs 0.02 exhaustion, while food hunger
            // alone costs 0.002. In godmode the timers still run down without charging.
            float normal=Mathf.Min(delta,foodHunger),rotten=Mathf.Min(delta,rottenHunger);
            foodHunger-=normal;rottenHunger-=rotten;
            if(spendFood)Hunger.Exhaust(rotten*RottenHungerRate+Mathf.Max(0,normal-rotten)*FoodHungerRate);
        }
        Vector3 velocity=player.cCon!=null?player.cCon.velocity:Vector3.zero;
        float scale=MineKnucklePlugin.Instance.World.Ready?MineKnucklePlugin.Instance.World.Size:1;
        // Speed is divided by World.Size once the world is ready (1 otherwise), with a 0.01 floor
        // against division by zero.
        float distance=velocity.magnitude*delta/Mathf.Max(.01f,scale);
        // Swimming costs 0.01 per unit of full 3D distance; grounded sprinting costs 0.1 per unit
        // of horizontal distance only.
        if(spendFood&&player.IsSwimming()) Hunger.Exhaust(distance*.01f);
        else if(spendFood&&player.IsGrounded(false)&&player.IsSprinting()) Hunger.Exhaust(
            new Vector2(velocity.x,velocity.z).magnitude*delta/Mathf.Max(.01f,scale)*FoodHungerRate);
        accumulator+=delta;
        // Fixed 0.05 s steps make HungerState timing independent of frame rate; the epsilon keeps
        // float error from leaving a full step unprocessed, and Max keeps the accumulator from
        // going negative.
        while(accumulator+.000001f>=.05f) {
            accumulator=Mathf.Max(0,accumulator-.05f);
            // Health goes in on a 0–20 scale (20 when maxHealth is zero) and the result comes back
            // on that scale, e.g. maxHealth 100 and a result of 1 heals 5.
            float result=Hunger.Tick(player.maxHealth>0?player.health/player.maxHealth*20:20,spendFood);
            if(result>0) player.Heal(result*player.maxHealth/20);
            else if(result<0) {
                float amount=-result*player.maxHealth/20;
                Damageable.DamageInfo starve=Damageable.DamageInfo.CreateDamageInfo(amount,
                    "starve",new List<string>{"dontkill"});
                player.Damage(starve);
            }
        }
        Vitals.Advance(delta,HungerState.HeartUnits(player.health,player.maxHealth),
            Hunger.Food,Hunger.Saturation);
    }
    /// <summary>
    /// Lets other code charge exhaustion to the current player; it does nothing when survival is
    /// off, the player is dead or in godmode, or the simulation is not ready.
    /// </summary>
    internal static void ExhaustAction(float amount) {
        ENT_Player player=ENT_Player.GetPlayer();
        if(Enabled&&player!=null&&!player.dead&&!player.GetGodmode()&&MineKnucklePlugin.SimulationReady()) {
            MineKnucklePlugin.Instance.Survival.Bind(player);
            MineKnucklePlugin.Instance.Survival.Hunger.Exhaust(amount);
        }
    }
    internal void Damaged(ENT_Player player,float previous,string type=null) {
        // Only real health losses on the local player count, so heals and zero-damage calls return
        // early.
        if(!Enabled||player!=ENT_Player.GetPlayer()||player.health>=previous)return;
        Bind(player);
        // Fall, poison, drowning, starvation and fire damage skip the 0.1 exhaustion that other
        // hits cost.
        if(type!="falling"&&type!="poison"&&type!="drown"&&type!="drowning"
            &&type!="starve"&&type!="on_fire")Hunger.Exhaust(.1f);
        Vitals.Advance(0,HungerState.HeartUnits(player.health,player.maxHealth),
            Hunger.Food,Hunger.Saturation);
        // HurtUntil extends 0.6 s on every hit, but the sound plays at most once per 0.12 s of
        // unscaled time.
        HurtUntil=Time.unscaledTime+.6f;
        if(Time.unscaledTime<nextHurt)return;nextHurt=Time.unscaledTime+.12f;
        MinecraftAudio.Hurt(player.transform.position);
    }
    internal bool Eat(Item item,ENT_Player player) {
        if(player==null||player.dead)return false;
        Bind(player);
        if(Lucky127Consumables.IsSpecial(item))
            return Lucky127Consumables.Consume(item,player,this);
        ResourceDefinition definition=item==null?null:ResourceItems.Find(item.prefabName);
        // Spend comes last in the condition so a unit is only taken after every other check
        // passes.
        if(definition==null||!definition.IsFood||!Hunger.CanEat||!StackData.Spend(item))return false;
        Hunger.Eat(definition.Nutrition,definition.Saturation);
        // Rotten flesh starts the 12 s fast drain and other foods the 30 s food hunger; both keep
        // the longer of the current and new timer instead of adding.
        if(definition.HungerChance>0&&UnityEngine.Random.value<definition.HungerChance) {
            if(definition.Texture=="rotten_flesh") rottenHunger=Mathf.Max(rottenHunger,RottenHungerDuration);
            else ApplyFoodHunger(player);
        }
        // Godmode skips poison, and a chance of 1 or more poisons without rolling.
        if(!player.GetGodmode()&&definition.PoisonSeconds>0&&(definition.PoisonChance>=1||
            UnityEngine.Random.value<definition.PoisonChance))
            PotionRuntime.ConsumablePoison(player,definition.PoisonSeconds);
        Lucky127Consumables.FishEffects(item,player,this);
        MinecraftAudio.Burp(player.transform.position);player.OnEat("food");
        StackData.DestroyIfEmpty(item);
        FoodRemainders.Give(player,definition.Remainder);
        return true;
    }
    internal void ApplyFoodHunger(ENT_Player player,float seconds=30) {
        if(player==null||player.dead||float.IsNaN(seconds)||float.IsInfinity(seconds))return;
        // NaN and infinite durations are ignored; others are clamped to 0–300 s and only extend
        // the timer, e.g. 30 s with 45 s left keeps 45.
        Bind(player);foodHunger=Mathf.Max(foodHunger,Mathf.Clamp(seconds,0,300));
    }
    internal void ClearEffects(ENT_Player player) {
        Bind(player);foodHunger=rottenHunger=0;
        PotionRuntime.ClearPlayerEffects(player);
        Lucky127AppleBuffRuntime.Clear(player);
        Lucky127Status.ClearEffectsOnly(player);
    }
    internal void Restore(ENT_Player player,string state) {
        // Binding first keeps Bind from wiping the loaded hunger when the player changes.
        Bind(player);Hunger=HungerState.Load(state);Vitals=new HudVitals();
        accumulator=foodHunger=rottenHunger=0;
    }
    /// <summary>
    /// Binding null unhooks the jump handler and clears all state.
    /// </summary>
    internal void Dispose() {Bind(null);}
}

/// <summary>Reports damage taken by the player to the survival state.</summary>
[HarmonyLib.HarmonyPatch(typeof(ENT_Player),"Damage")]
internal static class PlayerHurtPatch {
    /// <summary>
    /// Health before Damage runs lets Damaged ignore calls that did not lower it.
    /// </summary>
    static void Prefix(ENT_Player __instance,out float __state) {__state=__instance.health;}
    static void Postfix(ENT_Player __instance,float __state,Damageable.DamageInfo __0) {
        if(MineKnucklePlugin.Instance!=null)
            MineKnucklePlugin.Instance.Survival.Damaged(__instance,__state,__0.type);
    }
}

/// <summary>Turns off the native passive healing while survival is enabled.</summary>
[HarmonyLib.HarmonyPatch(typeof(ENT_Player),"LateUpdate")]
internal static class FoodRegenerationPatch {
    /// <summary>
    /// After each load of healingRate a call to Rate is inserted, replacing the loaded value with 0
    /// while survival is enabled; the native code keeps running but sees a zero rate.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        System.Reflection.FieldInfo rate=HarmonyLib.AccessTools.Field(typeof(ENT_Player),"healingRate");
        bool found=false;
        foreach(CodeInstruction code in instructions) {
            yield return code;
            if(code.opcode==OpCodes.Ldfld&&Equals(code.operand,rate)) {
                found=true;
                yield return new CodeInstruction(OpCodes.Call,HarmonyLib.AccessTools.Method(
                    typeof(FoodRegenerationPatch),"Rate"));
            }
        }
        // Throwing aborts this patch when no healingRate load is found, instead of leaving the
        // method unchanged.
        if(!found)throw new InvalidOperationException("WK passive regeneration pattern changed; refusing an unverified health patch.");
    }
    /// <summary>
    /// Enabled is read on every call, so toggling survival takes effect without repatching.
    /// </summary>
    internal static float Rate(float native) {return Survival.Enabled?0:native;}
}

/// <summary>Stores hunger in a file keyed by a hash of the saved player data.</summary>
internal static class HungerSave {
    /// <summary>
    /// HasPending separates nothing prepared from a prepared null, which means no hunger was saved
    /// for that data.
    /// </summary>
    internal static bool HasPending;
    internal static string Pending;
    internal static void Prepare(CL_SaveManager.SaveState state,CL_SaveManager.SessionSave session) {
        // Session player data takes precedence over the save state's.
        ENT_Player.SaveData data=session!=null&&session.playerSave!=null?session.playerSave.playerData
            :state==null?null:state.playerData;
        Pending=data==null?null:Read(data);HasPending=true;
    }
    internal static string CanonicalJson(string json) {
        // instanceID values are zeroed because Unity instance IDs change between sessions and
        // would otherwise change the hash of the same save.
        return Regex.Replace(json,"\"instanceID\"\\s*:\\s*-?[0-9]+","\"instanceID\":0",RegexOptions.Singleline);
    }
    /// <summary>
    /// The file name is the lowercase hex SHA-256 of the canonical JSON, so hunger is found again
    /// only for identical player data.
    /// </summary>
    static string PathFor(object data) {
        string hash;
        using(SHA256 sha=SHA256.Create())
            hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                CanonicalJson(JsonUtility.ToJson(data))))).Replace("-","").ToLowerInvariant();
        return System.IO.Path.Combine(Application.persistentDataPath,"MineKnuckle","Hunger",hash+".txt");
    }
    /// <summary>
    /// Write failures are logged rather than thrown so a failed hunger file does not break the game
    /// save.
    /// </summary>
    internal static void Save(object data) {
        if(!Survival.Enabled)return;
        try {
            string path=PathFor(data);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path,MineKnucklePlugin.Instance.Survival.Hunger.Save());
        } catch(Exception error) {MineKnucklePlugin.Instance.Error("save hunger",error);}
    }
    internal static string Read(object data) {
        try {
            string path=PathFor(data);
            return System.IO.File.Exists(path)?System.IO.File.ReadAllText(path):null;
        } catch(Exception error) {MineKnucklePlugin.Instance.Error("load hunger",error);return null;}
    }
}

/// <summary>
/// After the game fills SaveData from the player, hunger is written under the hash of the filled
/// data, the same data a later load hashes; binding first means a player other than the bound one
/// saves fresh hunger.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ENT_Player.SaveData),"SaveDataIntoClass")]
internal static class HungerSavedPatch {
    static void Postfix(ENT_Player.SaveData __instance,ENT_Player __0) {
        if(Survival.Enabled)MineKnucklePlugin.Instance.Survival.Bind(__0);
        HungerSave.Save(__instance);
    }
}

[HarmonyLib.HarmonyPatch(typeof(ENT_Player.SaveData),"LoadDataIntoPlayer")]
internal static class HungerLoadedPatch {
    static void Prefix(ENT_Player.SaveData __instance,out string __state) {
        // The hunger captured by Prepare wins over a file read, and the slot is cleared so it is
        // used once.
        __state=Survival.Enabled?(HungerSave.HasPending?HungerSave.Pending:HungerSave.Read(__instance)):null;
        HungerSave.HasPending=false;HungerSave.Pending=null;
    }
    /// <summary>
    /// Restoring after the game's load binds the loaded player and then applies the saved hunger.
    /// </summary>
    static void Postfix(ENT_Player __0,string __state) {
        if(Survival.Enabled)MineKnucklePlugin.Instance.Survival.Restore(__0,__state);
    }
}

/// <summary>
/// Hunger can only veto sprint for the local non-godmode player; it never turns sprint on.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ENT_Player),"IsSprintHeld")]
internal static class FoodSprintPatch {
    static void Postfix(ENT_Player __instance,ref bool __result) {
        if(__result&&Survival.Enabled&&__instance==ENT_Player.GetPlayer()&&!__instance.GetGodmode())
            __result=MineKnucklePlugin.Instance.Survival.Hunger.CanSprint;
    }
}
}
