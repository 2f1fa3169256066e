/*
 * Defines the catalog of extra resource items and lookups over it. Each ResourceDefinition holds
 * an Id, a texture name, two display strings and optional food, poison, remainder and stack
 * settings. ResourceItems.All lists the entries, and every lookup scans that array in order, so
 * the first matching entry wins.
 */
using HarmonyLib;
using System;
using System.Reflection.Emit;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// Only the constructor assigns these fields, so a definition cannot change after it is built.
    /// </summary>
    internal sealed class ResourceDefinition
    {
        /// <summary>
        /// Id is the key for Find, and Texture is the key for ResourceItems.Id. Remainder is null
        /// unless set; the rabbit stew entry sets it to "bowl", which is the Texture of the Bowl
        /// entry, so Id(Remainder) resolves there.
        /// </summary>
        internal readonly string Id,Texture,Ru,En,Remainder;
        /// <summary>
        /// Nutrition comes from the constructor's food argument. StackLimit defaults to 64 and is
        /// lowered to 16 or 1 for a few entries, such as the egg and the milk bucket.
        /// </summary>
        internal readonly int Nutrition,StackLimit;
        /// <summary>
        /// PoisonChance defaults to 1 and the other values default to 0. PoisonSeconds is 5 for the
        /// spider eye and poisonous potato and 60 for the pufferfish.
        /// </summary>
        internal readonly float Saturation,HungerChance,PoisonSeconds,PoisonChance;
        /// <summary>
        /// Meat decides whether WolfNutrition reports anything. An entry can have food value
        /// without being meat, as the carrot does.
        /// </summary>
        internal readonly bool Meat;
        /// <summary>
        /// Food status comes from Nutrition alone, so an entry built with food 0, such as the milk
        /// bucket, is not food.
        /// </summary>
        internal bool IsFood { get{return Nutrition>0;} }
        /// <summary>
        /// The optional arguments are positional in All, so values must follow this order. For
        /// example, raw chicken passes 2, 1.2f, true, 0.3f as food, saturation, meat and
        /// hungerChance.
        /// </summary>
        internal ResourceDefinition(string id,string texture,string ru,string en,
            int food=0,float saturation=0f,bool meat=false,float hungerChance=0f,
            float poisonSeconds=0f,float poisonChance=1f,string remainder=null,int stackLimit=64)
        {
            Id=id; Texture=texture; Ru=ru; En=en; Nutrition=food; Saturation=saturation; Meat=meat;
            HungerChance=hungerChance; PoisonSeconds=poisonSeconds; PoisonChance=poisonChance;
            Remainder=remainder; StackLimit=stackLimit;
        }
    }

    internal static class ResourceItems
    {
        /// <summary>
        /// Prepended to every Id in All, for example Prefix+"Bone".
        /// </summary>
        internal const string Prefix="WK_MineKnuckle";
        /// <summary>
        /// Order matters because lookups return the first match, and two entries share the
        /// "golden_apple" texture.
        /// </summary>
        internal static readonly ResourceDefinition[] All=new[]
        {
            new ResourceDefinition(Prefix+"CookedBeef","cooked_beef","Жареная говядина","COOKED BEEF",8,12.8f,true),
            new ResourceDefinition(Prefix+"RawBeef","beef","Сырая говядина","RAW BEEF",3,1.8f,true),
            new ResourceDefinition(Prefix+"RawPorkchop","porkchop","Сырая свинина","RAW PORKCHOP",3,1.8f,true),
            new ResourceDefinition(Prefix+"CookedPorkchop","cooked_porkchop","Жареная свинина","COOKED PORKCHOP",8,12.8f,true),
            new ResourceDefinition(Prefix+"RawChicken","chicken","Курятина","RAW CHICKEN",2,1.2f,true,0.3f),
            new ResourceDefinition(Prefix+"CookedChicken","cooked_chicken","Жареная курятина","COOKED CHICKEN",6,7.2f,true),
            new ResourceDefinition(Prefix+"RawRabbit","rabbit","Крольчатина","RAW RABBIT",3,1.8f,true),
            new ResourceDefinition(Prefix+"CookedRabbit","cooked_rabbit","Жареная крольчатина","COOKED RABBIT",5,6f,true),
            new ResourceDefinition(Prefix+"RawMutton","mutton","Баранина","RAW MUTTON",2,1.2f,true),
            new ResourceDefinition(Prefix+"CookedMutton","cooked_mutton","Жареная баранина","COOKED MUTTON",6,9.6f,true),
            new ResourceDefinition(Prefix+"RottenFlesh","rotten_flesh","Гнилая плоть","ROTTEN FLESH",4,0.8f,true,0.8f),
            new ResourceDefinition(Prefix+"Carrot","carrot","Морковь","CARROT",3,3.6f),
            new ResourceDefinition(Prefix+"Potato","potato","Картофель","POTATO",1,0.6f),
            new ResourceDefinition(Prefix+"BakedPotato","baked_potato","Печёный картофель","BAKED POTATO",5,6f),
            new ResourceDefinition(Prefix+"SpiderEye","spider_eye","Паучий глаз","SPIDER EYE",2,3.2f,false,0f,5f),
            new ResourceDefinition(Prefix+"Leather","leather","Кожа","LEATHER"),
            new ResourceDefinition(Prefix+"Feather","feather","Перо","FEATHER"),
            new ResourceDefinition(Prefix+"RabbitHide","rabbit_hide","Кроличья шкурка","RABBIT HIDE"),
            new ResourceDefinition(Prefix+"RabbitFoot","rabbit_foot","Кроличья лапка","RABBIT'S FOOT"),
            new ResourceDefinition(Prefix+"InkSac","ink_sac","Чернильный мешок","INK SAC"),
            new ResourceDefinition(Prefix+"Gunpowder","gunpowder","Порох","GUNPOWDER"),
            new ResourceDefinition(Prefix+"GlowstoneDust","glowstone_dust","Светокаменная пыль","GLOWSTONE DUST"),
            new ResourceDefinition(Prefix+"Sugar","sugar","Сахар","SUGAR"),
            new ResourceDefinition(Prefix+"GlassBottle","glass_bottle","Бутылочка","GLASS BOTTLE"),
            new ResourceDefinition(Prefix+"Stick","stick","Палка","STICK"),
            new ResourceDefinition(Prefix+"RedstoneDust","redstone","Редстоуновая пыль","REDSTONE DUST"),
            new ResourceDefinition(Prefix+"IronIngot","iron_ingot","Железный слиток","IRON INGOT"),
            new ResourceDefinition(Prefix+"String","string","Нить","STRING"),
            new ResourceDefinition(Prefix+"Bone","bone","Кость","BONE"),
            new ResourceDefinition(Prefix+"GhastTear","ghast_tear","Слеза гаста","GHAST TEAR"),
            new ResourceDefinition(Prefix+"GoldIngot","gold_ingot","Золотой слиток","GOLD INGOT"),
            new ResourceDefinition(Prefix+"Egg","egg","Яйцо","EGG",0,0f,false,0f,0f,1f,null,16),
            new ResourceDefinition(Prefix+"Diamond","diamond","Алмаз","DIAMOND"),
            new ResourceDefinition(Prefix+"RabbitStew","rabbit_stew","Кроличье рагу","RABBIT STEW",10,12f,false,0f,0f,1f,"bowl",1),
            new ResourceDefinition(Prefix+"Bowl","bowl","Миска","BOWL"),
            new ResourceDefinition(Prefix+"Book","book","Книга","BOOK"),
            new ResourceDefinition(Prefix+"Paper","paper","Бумага","PAPER"),
            new ResourceDefinition(Prefix+"Quartz","quartz","Кварц Нижнего мира","NETHER QUARTZ"),
            new ResourceDefinition(Prefix+"PrismarineShard","prismarine_shard","Призмариновый осколок","PRISMARINE SHARD"),
            new ResourceDefinition(Prefix+"PrismarineCrystals","prismarine_crystals","Призмариновые кристаллы","PRISMARINE CRYSTALS"),
            new ResourceDefinition(Prefix+"GoldenCarrot","golden_carrot","Золотая морковь","GOLDEN CARROT",6,14.4f),
            new ResourceDefinition(Prefix+"PoisonousPotato","poisonous_potato","Ядовитый картофель","POISONOUS POTATO",2,1.2f,false,0f,5f,.6f),
            new ResourceDefinition(Prefix+"PumpkinPie","pumpkin_pie","Тыквенный пирог","PUMPKIN PIE",8,4.8f),
            new ResourceDefinition(Prefix+"Apple","apple","Яблоко","APPLE",4,2.4f),
            new ResourceDefinition(Prefix+"Bread","bread","Хлеб","BREAD",5,6f),
            new ResourceDefinition(Prefix+"RawSalmon","salmon","Сырой лосось","RAW SALMON",2,.4f),
            new ResourceDefinition(Prefix+"Coal","coal","Уголь","COAL"),
            new ResourceDefinition(Prefix+"Wheat","wheat","Пшеница","WHEAT"),
            new ResourceDefinition(Prefix+"GoldenApple","golden_apple","Золотое яблоко","GOLDEN APPLE",4,9.6f),
            new ResourceDefinition(Prefix+"EnchantedGoldenApple","golden_apple","Зачарованное золотое яблоко","ENCHANTED GOLDEN APPLE",4,9.6f),
            new ResourceDefinition(Prefix+"MilkBucket","milk_bucket","Ведро молока","MILK BUCKET",0,0,false,0,0,1,null,1),
            new ResourceDefinition(Prefix+"Bucket","bucket","Ведро","BUCKET",0,0,false,0,0,1,null,16),
            new ResourceDefinition(Prefix+"SpawnEgg","spawn_egg","Яйцо призыва","SPAWN EGG"),
            new ResourceDefinition(Prefix+"FishingRod","fishing_rod","Удочка","FISHING ROD",0,0,false,0,0,1,null,1),
            new ResourceDefinition(Prefix+"RawCod","cod","Сырая треска","RAW COD",2,.4f),
            new ResourceDefinition(Prefix+"TropicalFish","tropical_fish","Тропическая рыба","TROPICAL FISH",1,.2f),
            new ResourceDefinition(Prefix+"Pufferfish","pufferfish","Иглобрюх","PUFFERFISH",1,.2f,false,0,60),
            new ResourceDefinition(Prefix+"EnchantedBook","enchanted_book","Зачарованная книга","ENCHANTED BOOK",0,0,false,0,0,1,null,1),
            new ResourceDefinition(Prefix+"RomanticRose","poppy","Романтическая роза","ROMANTIC ROSE")
        };
        /// <summary>
        /// Linear scan by Id that returns null when nothing matches.
        /// </summary>
        internal static ResourceDefinition Find(string id)
        {
            foreach(ResourceDefinition definition in All) if(definition.Id==id) return definition;
            return null;
        }
        /// <summary>
        /// Contains and IsFood wrap Find, so an unknown id gives false instead of throwing.
        /// </summary>
        internal static bool Contains(string id) { return Find(id)!=null; }
        internal static bool IsFood(string id) { ResourceDefinition d=Find(id); return d!=null && d.IsFood; }
        /// <summary>
        /// Gives Nutrition only for Meat entries. Raw beef gives 3, while the carrot, spider eye,
        /// unknown ids and non-food items give 0.
        /// </summary>
        internal static int WolfNutrition(string id) { ResourceDefinition d=Find(id); return d!=null && d.Meat?d.Nutrition:0; }
        /// <summary>
        /// Maps a texture name back to an Id. GoldenApple precedes EnchantedGoldenApple, so
        /// Id("golden_apple") yields the GoldenApple Id. Unlike Find, an unknown texture throws
        /// ArgumentException.
        /// </summary>
        internal static string Id(string texture)
        {
            foreach(ResourceDefinition definition in All) if(definition.Texture==texture) return definition.Id;
            throw new ArgumentException("Unknown resource: "+texture);
        }
    }
}
