/*
 * Defines the ten splash potions, the formulas for how strongly and how long a splash affects a
 * target, and a per-target timer for active effects. PotionDefinition holds one bottle's id,
 * names, colour and effects. PotionRules offers lookups, display text and the strength, duration
 * and health formulas. PotionEffectState stores each timed effect's remaining time, derives
 * movement and combat modifiers from it, and fires periodic pulses as time passes.
 * PotionSplashGate lets a bottle commit its splash only once.
 */
using System;using System.Collections.Generic;using System.Globalization;

namespace MineKnuckle
{
    internal sealed class PotionDefinition
    {
        internal readonly string Id, Ru, En, DescriptionRu, DescriptionEn;
        internal readonly PotionEffect[] Effects;
        internal readonly int ColorRgb;
        internal PotionDefinition(string key,string ru,string en,int color,string ruDetail,string enDetail,params PotionEffect[] effects)
        {
            // The id is a fixed prefix plus the key, so keys must differ for Find to tell bottles
            // apart.
            Id="WK_MineKnuckleSplash"+key;Ru=ru;En=en;ColorRgb=color;Effects=effects;
            // A bottle counts as timed if any of its effects is timed; that chooses the duration
            // wording of the description over the instant-dose wording.
            bool timed=false;foreach(PotionEffect effect in effects)if(PotionRules.IsTimed(effect))timed=true;
            DescriptionRu="Взрывное. "+ruDetail+(timed?" Срок на бутылке: случайные 1–5 мин; у края радиуса срок не сокращается.":" Уровень II; ближе к центру мгновенная доза сильнее.")+" Радиус 4 м. Не стакается.";
            DescriptionEn="Splash. "+enDetail+(timed?" Bottle duration: random 1–5 min; the edge of the radius does not shorten it.":" Level II; the instant dose is stronger near the centre.")+" Radius 4 m. Does not stack.";
        }
    internal string Name(bool russian){return russian?Ru:En;}internal string Description(bool russian){return russian?DescriptionRu:DescriptionEn;}
    }

    internal static class PotionRules
    {
        internal const float Radius=4f,ThrowWindup=.16f,FlightLifetime=20f;
        /// <summary>
        /// Durations are in seconds: 1 to 5 minutes, with 3 minutes as the default.
        /// </summary>
        internal const int MinimumDuration=60,MaximumDuration=300,DefaultDuration=180;
        internal const float FastSpeed=1.5f,SlowSpeed=.6f,StrongJump=1.5f,WeakAttackRate=.5f;
        /// <summary>
        /// The first eight entries carry one effect each, while index 8 (Hero) and index 9
        /// (Harmful) combine three. Ordinary and HeldName rely on these positions.
        /// </summary>
        internal static readonly PotionDefinition[] Catalog=
        {
            new PotionDefinition("Healing","Взрывное зелье лечения","Splash Potion of Healing",0xF82423,"До +4 сердец игроку и существам WK.","Up to +4 hearts for the player and WK creatures.",PotionEffect.Healing),
            new PotionDefinition("Harming","Взрывное зелье вреда","Splash Potion of Harming",0xA9656A,"До -6 сердец игроку и существам WK.","Up to -6 hearts for the player and WK creatures.",PotionEffect.Harming),
            new PotionDefinition("Regeneration","Взрывное зелье регенерации","Splash Potion of Regeneration",0xCD5CAB,"Игрок: +полсердца каждые 2,5 с.","Player: +half a heart every 2.5 s.",PotionEffect.Regeneration),
            new PotionDefinition("Poison","Взрывное зелье отравления","Splash Potion of Poison",0x87A363,"Игрок: -полсердца каждые 1,25 с; не убивает.","Player: -half a heart every 1.25 s; cannot kill.",PotionEffect.Poison),
            new PotionDefinition("Speed","Взрывное зелье стремительности","Splash Potion of Swiftness",0x33EBFF,"Игрок: +50% скорости движения (адаптация WK).","Player: +50% movement speed (WK adaptation).",PotionEffect.Speed),
            new PotionDefinition("Slowness","Взрывное зелье замедления","Splash Potion of Slowness",0x8BAFE0,"Игрок: -40% скорости движения (адаптация WK).","Player: -40% movement speed (WK adaptation).",PotionEffect.Slowness),
            new PotionDefinition("Strength","Взрывное зелье силы","Splash Potion of Strength",0xFFC700,"Игрок: +50% вертикального импульса прыжка от зацепа и +3 урона ближнего боя в масштабе WK.","Player: +50% upward latch-jump impulse and +3 melee damage scaled to WK.",PotionEffect.Strength),
            new PotionDefinition("Weakness","Взрывное зелье слабости","Splash Potion of Weakness",0x484D48,"Игрок: атаки вдвое медленнее, -4 урона ближнего боя в масштабе WK.","Player: attacks twice as slow, -4 melee damage scaled to WK.",PotionEffect.Weakness),
            new PotionDefinition("Hero","Взрывное зелье героя","Hero Splash Potion",0xAAAF8E,"Адаптация WK: регенерация, скорость и сила на один срок; только игрок.","WK adaptation: regeneration, speed and strength for one shared duration; player only.",PotionEffect.Regeneration,PotionEffect.Speed,PotionEffect.Strength),
            new PotionDefinition("Harmful","Взрывное вредное зелье","Harmful Splash Potion",0x738A83,"Адаптация WK: яд, замедление и слабость на один срок; только игрок.","WK adaptation: poison, slowness and weakness for one shared duration; player only.",PotionEffect.Poison,PotionEffect.Slowness,PotionEffect.Weakness),
        };
        /// <summary>
        /// Takes only the single-effect bottles. Catalog is declared above NormalIds, so static
        /// initialisation has already filled it when this runs.
        /// </summary>
        private static string[] Ordinary(){string[] ids=new string[8];for(int i=0;i<8;i++)ids[i]=Catalog[i].Id;return ids;}
        internal static readonly string[] NormalIds=Ordinary();
        internal static readonly PotionEffect[] TimedEffects={PotionEffect.Speed,PotionEffect.Slowness,PotionEffect.Strength,PotionEffect.Weakness,PotionEffect.Poison,PotionEffect.Regeneration};
        /// <summary>
        /// These three tables are indexed by the effect's integer value, so their order must follow
        /// the order of PotionEffect.
        /// </summary>
        private static readonly string[] effectRu={"Лечение","Моментальный урон","Регенерация","Отравление","Скорость","Замедление","Сила","Слабость"};
        private static readonly string[] effectEn={"Instant Health","Instant Damage","Regeneration","Poison","Speed","Slowness","Strength","Weakness"};
        private static readonly string[] effectIcons={"status_instant_health","status_instant_damage","status_regeneration","status_poison","status_speed","status_slowness","status_strength","status_weakness"};
        internal static string EffectName(PotionEffect effect,bool russian){return (russian?effectRu:effectEn)[(int)effect];}
        internal static string EffectIcon(PotionEffect effect){return effectIcons[(int)effect];}
        /// <summary>
        /// Floors to whole seconds after a tiny nudge against float error and treats non-finite or
        /// negative input as 0. Seconds are padded to two digits, so 185 gives 3:05.
        /// </summary>
        internal static string DurationText(float seconds){int whole=float.IsNaN(seconds)||float.IsInfinity(seconds)?0:Math.Max(0,(int)Math.Floor(seconds+.0001f));return (whole/60)+":"+(whole%60).ToString("00",CultureInfo.InvariantCulture);}
        internal static string HeldName(PotionDefinition definition,bool russian)
        {
            // Multi-effect bottles have no single effect name. Catalog[8] is matched by reference,
            // and any other multi-effect bottle gets the harmful name.
            if(definition.Effects.Length!=1)return definition==Catalog[8]?(russian?"Зелье героя":"Hero Potion"):(russian?"Вредное зелье":"Harmful Potion");
            return EffectName(definition.Effects[0],russian);
        }
        /// <summary>
        /// Only bottles with a timed effect show a duration, and it is clamped first: 30 s shows as
        /// 1:00 and 400 s as 5:00.
        /// </summary>
        internal static string HeldName(PotionDefinition definition,bool russian,float durationSeconds){return HeldName(definition,russian)+(HasDuration(definition)?" ("+DurationText(ClampDuration(durationSeconds))+")":"");}
        /// <summary>
        /// A linear search by id that returns null for an unknown id; IsPotion and
        /// PotionPrefab.Build both treat null as unknown.
        /// </summary>
        internal static PotionDefinition Find(string id){foreach(PotionDefinition d in Catalog)if(d.Id==id)return d;return null;}
        internal static bool IsPotion(string id){return Find(id)!=null;}
        internal static float Duration(PotionEffect effect){return IsTimed(effect)?DefaultDuration:0f;}
        /// <summary>
        /// Every effect except the two instant ones is timed.
        /// </summary>
        internal static bool IsTimed(PotionEffect effect){return effect!=PotionEffect.Healing&&effect!=PotionEffect.Harming;}
        internal static bool HasDuration(PotionDefinition definition){if(definition==null)return false;foreach(PotionEffect effect in definition.Effects)if(IsTimed(effect))return true;return false;}
        /// <summary>
        /// Non-finite input falls back to the default. Otherwise the value is rounded, with halves
        /// going to the even number, and then clamped: 30 becomes 60 and 400 becomes 300.
        /// </summary>
        internal static int ClampDuration(float seconds){return float.IsNaN(seconds)||float.IsInfinity(seconds)?DefaultDuration:Math.Max(MinimumDuration,Math.Min(MaximumDuration,(int)Math.Round(seconds)));}
        /// <summary>
        /// Falls off linearly from the centre. A direct hit is always full strength, 1 m away gives
        /// 1 - 1/4 = 0.75, and 4 m or more, or a non-finite distance, gives 0.
        /// </summary>
        internal static float SplashStrength(float distance,bool directHit){if(directHit)return 1f;return float.IsNaN(distance)||float.IsInfinity(distance)||distance>=Radius?0f:Math.Max(0f,Math.Min(1f,1f-distance/Radius));}
        /// <summary>
        /// Strength only decides whether a timed effect lands at all. Any positive strength yields
        /// the full clamped selected duration, so distance never shortens it.
        /// </summary>
        internal static float ScaledDuration(PotionEffect effect,float strength,float selectedSeconds=DefaultDuration){return IsTimed(effect)&&strength>0f&&!float.IsNaN(strength)&&!float.IsInfinity(strength)?ClampDuration(selectedSeconds):0f;}
        internal static float InstantHealth(PotionEffect effect,float strength)
        {
            switch(effect)
            {
                // Rounds half up to a whole amount: strength 0.75 gives floor(6 + 0.5) = 6, and
                // strength 0.3 gives floor(2.4 + 0.5) = 2.
                case PotionEffect.Healing: return (float)Math.Floor(8f*Math.Max(0f,Math.Min(1f,strength))+.5f);
                // Harming scales to at most 12 and is returned negative; every other effect
                // returns 0 below.
                case PotionEffect.Harming: return -(float)Math.Floor(12f*Math.Max(0f,Math.Min(1f,strength))+.5f);
            }
            return 0;
        }
        /// <summary>
        /// Returns at most a twentieth of maximum, and never more than the health above that level,
        /// so subtracting it cannot bring health below maximum/20. Maximum 100 with health 7 gives
        /// 2, and with health 5 gives 0. A maximum that is not positive, or is NaN, gives 0.
        /// </summary>
        internal static float PoisonAmount(float health,float maximum){return !(maximum>0f)?0f:Math.Max(0f,Math.Min(maximum/20f,health-maximum/20f));}
    }

    internal sealed class PotionEffectState
    {
        /// <summary>
        /// One slot per effect index, holding seconds. Phase collects time toward the next pulse of
        /// Regeneration or Poison.
        /// </summary>
        private readonly double[] remaining=new double[8],phase=new double[8];
        internal float Remaining(PotionEffect effect){return (float)remaining[(int)effect];}internal bool Active(PotionEffect effect){return Remaining(effect)>0;}
        internal float SpeedMultiplier{get{return Speed(false);}}internal float MeleeBonus{get{return Melee(false);}}
        /// <summary>
        /// The modifiers multiply, and immunity ignores only the slowing side: Speed and Slowness
        /// together give 1.5 × 0.6 = 0.9.
        /// </summary>
        internal float Speed(bool immune){return (Active(PotionEffect.Speed)?PotionRules.FastSpeed:1f)*(!immune&&Active(PotionEffect.Slowness)?PotionRules.SlowSpeed:1f);}
        /// <summary>
        /// Strength adds 3 and Weakness subtracts 4, so both together give -1.
        /// </summary>
        internal float Melee(bool immune){return (Active(PotionEffect.Strength)?3f:0f)-(!immune&&Active(PotionEffect.Weakness)?4f:0f);}
        internal float JumpMultiplier{get{return Active(PotionEffect.Strength)?PotionRules.StrongJump:1f;}}internal float AttackRate{get{return Active(PotionEffect.Weakness)?PotionRules.WeakAttackRate:1f;}}
        internal void Apply(PotionEffect effect,float strength,float selectedSeconds=PotionRules.DefaultDuration){ApplyExact(effect,PotionRules.ScaledDuration(effect,strength,selectedSeconds));}
        /// <summary>
        /// Instant effects and durations that are not positive or not finite are ignored. A new
        /// dose can only raise the remaining time, never add to it: with 120 s left, a 90 s splash
        /// leaves 120 s.
        /// </summary>
        internal void ApplyExact(PotionEffect effect,float duration){ if(!PotionRules.IsTimed(effect)||float.IsNaN(duration)||float.IsInfinity(duration)||duration<=0)return;int i=(int)effect;if((double)duration>remaining[i])remaining[i]=duration;}
        // Exact elapsed time keeps pulses independent of frame rate; no effect ticks instantly.
        internal void Tick(float delta,Action<PotionEffect> pulse)
        {
            // A step that is zero, negative or not finite changes nothing.
            if(delta<=0||float.IsNaN(delta)||float.IsInfinity(delta))return;
            for(int i=0;i<remaining.Length;i++)
            {
                // Only the time actually left is consumed and counted toward pulses, so an effect
                // cannot pulse after it expires. Only Regeneration (2.5 s) and Poison (1.25 s)
                // have an interval.
                if(remaining[i]<=0)continue;double duration=Math.Min(delta,remaining[i]);remaining[i]=Math.Max(0,remaining[i]-duration);PotionEffect effect=(PotionEffect)i;float interval=effect==PotionEffect.Regeneration?2.5f:(effect==PotionEffect.Poison?1.25f:0);
                // A long step can fire several pulses: Poison with 3 s of phase pulses twice and
                // keeps 0.5 s. The small epsilon lets a whole multiple reached through rounding
                // still fire.
                if(interval>0){phase[i]+=duration;while(phase[i]+.00000001>=interval){phase[i]-=interval;if(pulse!=null)pulse(effect);}}
                // Resetting the phase on expiry means a later dose waits a full interval before
                // its first pulse.
                if(remaining[i]<=0)phase[i]=0;
            }
        }
        internal void Clear(){Array.Clear(remaining,0,remaining.Length);Array.Clear(phase,0,phase.Length);}
    }

    // A bottle splashes only once; the first commit wins.
    internal sealed class PotionSplashGate
    {
        internal bool Committed{get;private set;}
        /// <summary>
        /// Returns true to the first caller only; every later call returns false and changes
        /// nothing.
        /// </summary>
        internal bool TryCommit(){if(Committed)return false;Committed=true;return true;}
    }
}
