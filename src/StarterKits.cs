/*
 * Defines the selectable starter kits and turns one into a loadout selection. Preview shows a
 * cycling block for each pool slot, Roll draws the actual blocks, and Apply clears the whole
 * loadout before selecting the rolled items with their summed counts.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle {
internal static class StarterKits {
    /// <summary>
    /// Woods and Stones are the pools that Wood and Stone slots draw from, in both Preview and
    /// Roll.
    /// </summary>
    internal static readonly BlockKind[] Woods = {
        BlockKind.Planks, BlockKind.SprucePlanks, BlockKind.BirchPlanks,
        BlockKind.DarkOakPlanks, BlockKind.OakLog, BlockKind.SpruceLog,
        BlockKind.BirchLog, BlockKind.DarkOakLog
    };
    internal static readonly BlockKind[] Stones = {
        BlockKind.Stone, BlockKind.Cobblestone, BlockKind.Granite, BlockKind.Diorite,
        BlockKind.Andesite, BlockKind.StoneBricks, BlockKind.MossyCobblestone,
        BlockKind.Deepslate, BlockKind.CobbledDeepslate
    };

    /// <summary>
    /// Wood, Stone and Food are properties, so each slot gets a fresh KitItem value. Food is always
    /// 64 cooked beef.
    /// </summary>
    internal static readonly StarterKit[] All = {
        new StarterKit("builder","Строитель","По 3 стака дерева и камня, кирка, топор и еда.",
            new KitItem("WK_MineKnuckleDiamondPickaxe"),new KitItem("WK_MineKnuckleDiamondAxe"),
            Wood,Wood,Wood,Stone,Stone,Stone,Food),
        new StarterKit("demolition","TNT руинер","TNT, кирка, огниво, два вида факелов и еда.",
            new KitItem(BlockKind.Tnt,64),new KitItem(BlockKind.Tnt,64),new KitItem(BlockKind.Tnt,64),
            new KitItem("WK_MineKnuckleDiamondPickaxe"),new KitItem("WK_MineKnuckleFlintAndSteel"),
            new KitItem("WK_MineKnuckleTorch"),new KitItem(BlockKind.RedstoneTorch,64),Food),
        new StarterKit("speedrunner","Speedrunner","2 × 16 жемчуга, 2 × 64 стрелы, лук, трезубец, щит и еда.",
            new KitItem("WK_MineKnuckleEnderPearl",16),new KitItem("WK_MineKnuckleEnderPearl",16),
            new KitItem("WK_MineKnuckleArrow",64),new KitItem("WK_MineKnuckleArrow",64),
            new KitItem("WK_MineKnuckleBow"),new KitItem("WK_MineKnuckleTrident"),
            new KitItem("WK_MineKnuckleShield"),Food),
        new StarterKit("woodpecker","Woody Woodpecker","7 случайных стаков дерева, алмазный топор и еда.",
            new KitItem("WK_MineKnuckleDiamondAxe"),Wood,Wood,Wood,Wood,Wood,Wood,Wood,Food),
        new StarterKit("miner","Miner","7 случайных стаков камня, алмазная кирка и еда.",
            new KitItem("WK_MineKnuckleDiamondPickaxe"),Stone,Stone,Stone,Stone,Stone,Stone,Stone,Food),
        new StarterKit("good_luck","Удачи","Алмазная кирка, 64 лаки-блока, 10 стейков и 5 зачарованных золотых яблок.",
            new KitItem("WK_MineKnuckleDiamondPickaxe"),new KitItem(BlockKind.LuckyBlock,64),
            new KitItem("WK_MineKnuckleCookedBeef",10),new KitItem("WK_MineKnuckleEnchantedGoldenApple",5)),
        new StarterKit("wind_mace","Ааарргх!!","Булава, 64 заряда ветра и 64 стейка.",
            new KitItem("WK_MineKnuckleMace"),new KitItem("WK_MineKnuckleWindCharge",64),Food)
    };

    private static KitItem Wood { get { return new KitItem(KitPool.Wood); } }
    private static KitItem Stone { get { return new KitItem(KitPool.Stone); } }
    private static KitItem Food { get { return new KitItem("WK_MineKnuckleCookedBeef",64); } }

    internal static StarterKit Find(string id) {
        foreach(StarterKit kit in All) if(kit.Id==id)return kit;
        return null;
    }
    internal static KitItem Preview(KitItem slot,int index,double seconds) {
        if(slot.Pool==KitPool.Fixed)return slot;
        BlockKind[] pool=slot.Pool==KitPool.Wood?Woods:Stones;
        // The pool advances one entry every 0.8 s, and each slot is offset by 5 so neighbouring
        // slots differ. Negative time counts as zero. Example: with 8 woods at 2.0 s the step is
        // 2, and slot index 1 shows (2 + 5) % 8 = 7, the last wood.
        int step=(int)(Math.Max(0,seconds)/0.8)%pool.Length;
        return new KitItem(pool[(step+index*5)%pool.Length]);
    }
    internal static KitItem[] Roll(StarterKit kit,System.Random random) {
        // Each pool is a deck drawn without replacement, so a kit gets distinct blocks until the
        // deck runs out and is refilled. The woodpecker's seven wood slots draw from eight woods
        // and so all differ.
        List<BlockKind> woods=new List<BlockKind>(Woods),stones=new List<BlockKind>(Stones);
        KitItem[] rolled=new KitItem[kit.Items.Length];
        for(int i=0;i<rolled.Length;i++) {
            KitItem slot=kit.Items[i];
            if(slot.Pool==KitPool.Fixed) { rolled[i]=slot;continue; }
            List<BlockKind> deck=slot.Pool==KitPool.Wood?woods:stones;
            if(deck.Count==0)deck.AddRange(slot.Pool==KitPool.Wood?Woods:Stones);
            int deckIndex=random.Next(deck.Count);
            rolled[i]=new KitItem(deck[deckIndex]);
            deck.RemoveAt(deckIndex);
        }
        return rolled;
    }
    internal static void Apply(LoadoutSelection selection,StarterKit kit) {
        // Each apply is seeded from a new Guid hash, so successive rolls do not start from the
        // same seed.
        Apply(selection,Roll(kit,new System.Random(Guid.NewGuid().GetHashCode())));
    }
    internal static void Apply(LoadoutSelection selection,KitItem[] rolled) {
        // Every loadout entry is switched off first, so the kit replaces the selection rather than
        // adding to it.
        foreach(LoadoutEntry entry in LoadoutCatalog.Entries)selection.Set(entry.Id,false);
        var counts=new Dictionary<string,int>();
        // Counts for the same id are summed. Example: three TNT slots of 64 become one entry of
        // 192, and two pearl slots of 16 become 32.
        foreach(KitItem item in rolled) {
            int current;
            counts.TryGetValue(item.Id,out current);
            counts[item.Id]=current+item.Count;
        }
        foreach(KeyValuePair<string,int> item in counts) {
            selection.Set(item.Key,true);
            selection.SetCount(item.Key,item.Value);
        }
    }
}}
