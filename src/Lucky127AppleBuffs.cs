/*
 * Applies the Lucky127 apple effects to one player at a time and makes them take effect in play.
 * The buff methods keep a single owner and one shared effect state; calling Apply for a different
 * player first wipes the state. Damage to the owner is rescaled through that state, fire damage is
 * blocked while fire resistance lasts, and incendiary tags are removed. The Harmony patches feed
 * damage calls in, and the two draw hooks show the remaining effect times and absorption hearts.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle;

internal static class Lucky127AppleBuffRuntime {
    /// <summary>
    /// The only player whose effects are held; null means no effects are active.
    /// </summary>
    private static ENT_Player owner;
    /// <summary>
    /// Frame on which Tick last saw regeneration above zero; -1 after Clear.
    /// </summary>
    private static int regenerationFrame = -1;
    private static readonly Lucky127AppleState state=new();
    /// <summary>
    /// Entities whose GameEntity.Damage call is in progress, innermost on top, so Damage acts only
    /// inside a real damage call.
    /// </summary>
    private static readonly Stack<GameEntity> damageStack=new();

    internal static void Apply(ENT_Player player,bool enchanted){
        if(player==null||player.dead)return;
        if(owner!=player){state.Clear();owner=player;}
        state.Apply(enchanted);
    }

    /// <summary>
    /// The frame check keeps regeneration reported for the rest of the frame in which Tick last saw
    /// it running, even if the state has since dropped to zero.
    /// </summary>
    internal static bool HasRegeneration(ENT_Player player)
        =>owner==player&&player!=null&&!player.dead&&(state.Regeneration>0f||regenerationFrame==Time.frameCount);

    internal static bool Fireproof(ENT_Player player)
        =>owner==player&&player!=null&&!player.dead&&state.FireResistance>0f;

    internal static float Absorption(ENT_Player player)
        =>owner!=player||player==null||player.dead?0f:state.AbsorptionUnits;

    /// <summary>
    /// Drops everything once the owner is gone, dead, or no longer the given player. The heal
    /// callback restores one twentieth of max health, which is one point on the 20-point scale the
    /// state uses.
    /// </summary>
    internal static void Tick(ENT_Player player,float dt){
        if(owner==null)return;
        if(player==null||player!=owner||player.dead){Clear();return;}
        if(state.Regeneration>0f)regenerationFrame=Time.frameCount;
        state.Tick(Lucky127ItemRules.Delta(dt),()=>{if(owner!=null&&!owner.dead)owner.Heal(owner.maxHealth/20f);});
    }

    /// <summary>
    /// With no argument it clears unconditionally; with a player it clears only if that player is
    /// the owner.
    /// </summary>
    internal static void Clear(ENT_Player player=null){
        if(player!=null&&owner!=player)return;
        state.Clear();owner=null;regenerationFrame=-1;
    }

    internal static void BeginDamage(GameEntity entity){damageStack.Push(entity);}
    internal static void EndDamage(){if(damageStack.Count>0)damageStack.Pop();}

    /// <summary>
    /// Acts only when the owner is the entity on top of the damage stack. The amount goes onto a
    /// 20-point scale for the state and back out again: with maxHealth 100, 25 damage becomes 5
    /// units, and a result r becomes r*5.
    /// </summary>
    internal static void Damage(GameEntity entity,Damageable.DamageInfo info){
        if(entity==null||entity!=owner||info==null||damageStack.Count==0||damageStack.Peek()!=entity||
           !entity.damageable||entity.dead||owner.GetGodmode()||entity.maxHealth<=0f)return;
        string type=(info.type??"").ToLowerInvariant();
        bool fire=type=="fire"||type=="on_fire"||type=="heat"||type=="burn"||type=="lava";
        bool unavoidable=type=="starve"||type=="starvation"||type=="void"||type=="outofworld";
        info.amount=state.Damage(info.amount*20f/entity.maxHealth,fire,unavoidable)*entity.maxHealth/20f;
    }

    /// <summary>
    /// Copies the tag list before removing the incendiary tags, so a list shared by other damage
    /// infos stays unchanged. Non-players cast to null and Fireproof returns false for them.
    /// </summary>
    internal static void PreventIgnition(GameEntity entity,Damageable.DamageInfo info){
        if(info==null||info.tags==null||!Fireproof(entity as ENT_Player))return;info.tags=new List<string>(info.tags);
        info.tags.RemoveAll(t=>t=="incendiary"||t=="incendiary-long");
    }

    /// <summary>
    /// Scale is the screen height over 540, clamped to 1–3, and capped by width over 270; at
    /// 1920x1080 that gives 2. Rows are laid out in unscaled units, and the result goes back to
    /// pixels for the caller. GUI state is restored even if drawing throws.
    /// </summary>
    internal static float Draw(ENT_Player player,float topPixels){
        if(owner!=player||player==null||player.dead)return topPixels;
        float scale=Mathf.Min(Mathf.Clamp(Screen.height/540f,1f,3f),Screen.width/270f);
        float y=Mathf.Max(8f,topPixels/scale);Matrix4x4 old=GUI.matrix;Color color=GUI.color;int depth=GUI.depth;
        try{GUI.matrix=Matrix4x4.TRS(Vector3.zero,Quaternion.identity,new Vector3(scale,scale,1f));GUI.color=Color.white;GUI.depth=-21;
            Row(ref y,state.Regeneration,"status_regeneration","Регенерация II","Regeneration II");
            string level=state.AbsorptionLevel>=4?" IV":"";
            Row(ref y,state.AbsorptionTime,"status_absorption","Поглощение"+level,"Absorption"+level);
            Row(ref y,state.Resistance,"status_resistance","Сопротивление","Resistance");
            Row(ref y,state.FireResistance,"status_fire_resistance","Огнестойкость","Fire Resistance");
        }finally{GUI.matrix=old;GUI.color=color;GUI.depth=depth;}
        return y*scale;
    }

    /// <summary>
    /// Skipped when the effect has expired. Each row uses 34 units: a 32-unit panel and a 2-unit
    /// gap.
    /// </summary>
    private static void Row(ref float y,float remaining,string icon,string ru,string en){
        if(remaining<=0f)return;
        MinecraftUi.Sprite(new Rect(8f,y,120f,32f),"status_panel");
        MinecraftUi.Sprite(new Rect(14f,y+7f,18f,18f),icon);
        MinecraftUi.Text(new Rect(36f,y+5f,86f,10f),ModText.Russian?ru:en,1f);
        MinecraftUi.Text(new Rect(36f,y+17f,86f,10f),PotionRules.DurationText(remaining),1f,false,
            new Color(.67f,.67f,.67f));
        y+=34f;
    }
}

/// <summary>
/// The prefix pushes and the finalizer pops, so the stack stays balanced even when the original
/// method throws.
/// </summary>
[HarmonyPatch(typeof(GameEntity),"Damage",new System.Type[]{typeof(Damageable.DamageInfo)})]
internal static class Lucky127AppleDamageScope {
    private static void Prefix(GameEntity __instance){Lucky127AppleBuffRuntime.BeginDamage(__instance);}
    private static void Finalizer()=>Lucky127AppleBuffRuntime.EndDamage();
}

[HarmonyPatch(typeof(GameEntity),"ProcessDamageInfo")]
internal static class Lucky127AppleDamagePatch {
    private static void Prefix(GameEntity __instance,Damageable.DamageInfo __0)
        =>Lucky127AppleBuffRuntime.PreventIgnition(__instance,__0);
    /// <summary>
    /// Runs after other postfixes, so the amount it rescales is the final processed value.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(GameEntity __instance,Damageable.DamageInfo __result)
        =>Lucky127AppleBuffRuntime.Damage(__instance,__result);
}

[HarmonyPatch(typeof(ENT_Player),"Damage",new System.Type[]{typeof(Damageable.DamageInfo)})]
internal static class Lucky127AppleFirePatch {
    // For fire-type damage while fireproof, the original Damage is skipped and the call reports
    // false.
    private static bool Prefix(ENT_Player __instance,Damageable.DamageInfo __0,ref bool __result){
        if(!Lucky127AppleBuffRuntime.Fireproof(__instance)||__0==null)return true;
        string type=(__0.type??"").ToLowerInvariant();
        if(type!="fire"&&type!="on_fire"&&type!="heat"&&type!="burn"&&type!="lava")return true;
        __result=false;return false;
    }
}

[HarmonyPatch(typeof(MineHud),"DrawStats")]
internal static class Lucky127AbsorptionHudPatch {
    /// <summary>
    /// Each icon stands for 2 absorption units, with at most 8 icons. With absorption 5 you get two
    /// full icons, then a half icon for the remaining 1, and the loop stops at i=3.
    /// </summary>
    private static void Postfix(float x,float y){
        float absorption=Lucky127AppleBuffRuntime.Absorption(ENT_Player.GetPlayer());
        for(int i=0;i<8&&i*2<absorption;i++){
            var rect=new Rect(x+4f+i*17.5f,y-54f,18f,18f);MinecraftUi.Sprite(rect,"hud_heart_container");
            MinecraftUi.Sprite(rect,absorption-i*2>=2f?"hud_heart_absorbing_full":"hud_heart_absorbing_half");
        }
    }
}
