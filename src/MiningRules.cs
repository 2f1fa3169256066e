/*
 * Works out how long a block takes to break and tracks one held mining attempt. MiningRules turns
 * block hardness and tool effectiveness into ticks of 0.05 s. MiningSession adds clamped frame
 * time toward that duration and restarts when the target, material or tool changes. After a break
 * it imposes a 0.25 s cooldown before the next break can start.
 */
namespace MineKnuckle
{
    internal static class MiningRules
    {
        internal const double TickSeconds=.05, BreakDelay=.25;
        internal static int Ticks(BlockKind kind,ToolKind tool=ToolKind.Pickaxe)
        {
            // Bedrock never breaks. Torches break at once, since 0 ticks makes Progress 1. TNT and
            // slime take one tick.
            if(kind==BlockKind.Bedrock)return int.MaxValue;
            if(BlockPalette.IsTorch(kind))return 0;
            if(kind==BlockKind.Tnt||kind==BlockKind.Slime)return 1;
            double hardness=BlockPalette.Hardness(kind);
            double factor=ToolRules.Effective(tool,kind)?8:1;
            // Example: hardness 1.5 with an effective tool gives ceil(1.5*30/8) = ceil(5.625) = 6
            // ticks, which is 0.3 s. Without an effective tool it takes 45 ticks.
            return (int)System.Math.Ceiling(hardness*30/factor);
        }
        internal static double Seconds(BlockKind kind,ToolKind tool=ToolKind.Pickaxe)=>Ticks(kind,tool)*TickSeconds;
        /// <summary>
        /// Maps progress from 0 to 1 onto crack stages 0 to 9, with -1 meaning no cracks. Progress
        /// 0.55 gives stage 5.
        /// </summary>
        internal static int Stage(double progress)=>progress<=0?-1:System.Math.Min(9,(int)(progress*10));
    }

    internal sealed class MiningSession
    {
        object target;
        BlockKind kind;
        ToolKind tool;
        double elapsed,cooldown;
        internal float Progress=>target==null?0f:MiningRules.Seconds(kind,tool)<=0?1f:(float)System.Math.Min(1,elapsed/MiningRules.Seconds(kind,tool));
        internal int Stage=>MiningRules.Stage(Progress);
        internal void Cancel(){target=null;elapsed=0;cooldown=0;}
        // speed scales the accumulated time (clamped to 0.125..8). A new target restarts at 0
        // (MiningRules.Seconds never varies with speed); steady holding accumulates scaled time.
        internal bool Advance(object current,BlockKind material,bool held,double delta,ToolKind selectedTool=ToolKind.Pickaxe,double speed=1)
        {
            // Negative deltas become 0, and a hitch counts as at most 0.1 s, so one long frame
            // cannot finish a block at once.
            delta=System.Math.Max(0,System.Math.Min(.1,delta));
            // Releasing the button or losing the target resets progress, but the cooldown keeps
            // counting down.
            if(!held||current==null){target=null;elapsed=0;cooldown=System.Math.Max(0,cooldown-delta);return false;}
            if(cooldown>1e-7){cooldown=System.Math.Max(0,cooldown-delta);return false;}
            if(target!=current||kind!=material||tool!=selectedTool){target=current;kind=material;tool=selectedTool;elapsed=0;}
            // A NaN or infinite speed counts as 1.
            elapsed+=delta*(double.IsNaN(speed)||double.IsInfinity(speed)?1:System.Math.Max(.125,System.Math.Min(8,speed)));
            // The 1e-7 tolerance keeps floating-point drift from delaying a break by a whole
            // frame.
            if(elapsed+1e-7<MiningRules.Seconds(kind,tool))return false;
            target=null;elapsed=0;cooldown=MiningRules.BreakDelay;return true;
        }
    }
}
