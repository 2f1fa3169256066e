/*
 * Maps mob sound keys such as "entity.cow.hurt" to arrays of LuckyMobAudioClip values, and builds
 * those keys from a LuckyMobKind plus an action word. A caller first calls Key to turn a mob kind
 * and an action such as "hurt" or "step" into the dotted key, then passes that key to Find to get
 * the clip array, or null when the table has no entry for it. The table is a static dictionary
 * built once when the class is first used, and both methods only read it. Key does not check that
 * its result exists, so a mismatch between a kind's name and the table's keys surfaces as a null
 * from Find rather than an exception.
 */
using System.Collections.Generic;

namespace MineKnuckle
{
    /// <summary>
    /// Holds no per-instance state: the clip table and the two lookup helpers are static, so every
    /// caller in the assembly shares the same dictionary and the same clip arrays. Keys follow the
    /// three-part pattern "entity.&lt;family&gt;.&lt;action&gt;", and Key produces exactly that
    /// shape, so any new entry must use the same lowercase family and action spelling for Key to
    /// reach it. Families with two words use an underscore (magma_cube, skeleton_horse,
    /// zombie_horse), which is why Key maps those kinds by hand instead of relying on the lowercase
    /// default.
    /// </summary>
    internal static class LuckyMobAudioCatalog
    {
        /// <summary>
        /// Each key maps to an array of one or more clips; no entry here has an empty array, so a
        /// non-null result from Find always has at least one element. Several keys reuse the same
        /// clip names: the slime and magma_cube death, hurt, jump and squish keys share the
        /// mob_slime_big and mob_slime_small sets, sheep death and hurt reuse the sheep say clips,
        /// and the endermite keys use the silverfish clips. Every entry passes 1 as its last
        /// numeric argument, while the first two vary per clip, for example 0.1 for each rabbit hop
        /// and 0.75 and 0.9 for each cat death clip. The readonly modifier only stops the field
        /// being reassigned; the dictionary and its arrays stay mutable. The collection initializer
        /// calls Add for each pair, so a repeated key would throw while the class is being
        /// initialized and make the whole type unusable.
        /// </summary>
        internal static readonly Dictionary<string, LuckyMobAudioClip[]> Entries = new Dictionary<string, LuckyMobAudioClip[]>
        {
            { "entity.bat.ambient", new[] { new LuckyMobAudioClip("mob_bat_idle1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_bat_idle2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_bat_idle3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_bat_idle4", 1f, 1f, 1f) } },
            { "entity.bat.death", new[] { new LuckyMobAudioClip("mob_bat_death", 1f, 1f, 1f) } },
            { "entity.bat.hurt", new[] { new LuckyMobAudioClip("mob_bat_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_bat_hurt2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_bat_hurt3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_bat_hurt4", 1f, 1f, 1f) } },
            { "entity.bat.takeoff", new[] { new LuckyMobAudioClip("mob_bat_takeoff", 1f, 1f, 1f) } },
            { "entity.cat.ambient", new[] { new LuckyMobAudioClip("mob_cat_meow1", 0.6f, 1f, 1f), new LuckyMobAudioClip("mob_cat_meow2", 0.5f, 1f, 1f), new LuckyMobAudioClip("mob_cat_meow3", 0.6f, 1f, 1f), new LuckyMobAudioClip("mob_cat_meow4", 0.5f, 1f, 1f) } },
            { "entity.cat.death", new[] { new LuckyMobAudioClip("mob_cat_hitt1", 0.75f, 0.9f, 1f), new LuckyMobAudioClip("mob_cat_hitt2", 0.75f, 0.9f, 1f), new LuckyMobAudioClip("mob_cat_hitt3", 0.75f, 0.9f, 1f) } },
            { "entity.cat.eat", new[] { new LuckyMobAudioClip("mob_cat_eat1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cat_eat2", 1f, 1f, 1f) } },
            { "entity.cat.hurt", new[] { new LuckyMobAudioClip("mob_cat_hitt1", 0.65f, 1f, 1f), new LuckyMobAudioClip("mob_cat_hitt2", 0.65f, 1f, 1f), new LuckyMobAudioClip("mob_cat_hitt3", 0.65f, 1f, 1f) } },
            { "entity.cat.purr", new[] { new LuckyMobAudioClip("mob_cat_purr1", 0.7f, 1f, 1f), new LuckyMobAudioClip("mob_cat_purr2", 0.7f, 1f, 1f), new LuckyMobAudioClip("mob_cat_purr3", 0.7f, 1f, 1f) } },
            { "entity.chicken.ambient", new[] { new LuckyMobAudioClip("mob_chicken_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_chicken_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_chicken_say3", 1f, 1f, 1f) } },
            { "entity.chicken.death", new[] { new LuckyMobAudioClip("mob_chicken_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_chicken_hurt2", 1f, 1f, 1f) } },
            { "entity.chicken.hurt", new[] { new LuckyMobAudioClip("mob_chicken_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_chicken_hurt2", 1f, 1f, 1f) } },
            { "entity.chicken.step", new[] { new LuckyMobAudioClip("mob_chicken_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_chicken_step2", 1f, 1f, 1f) } },
            { "entity.cow.ambient", new[] { new LuckyMobAudioClip("mob_cow_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cow_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cow_say3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cow_say4", 1f, 1f, 1f) } },
            { "entity.cow.death", new[] { new LuckyMobAudioClip("mob_cow_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cow_hurt2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cow_hurt3", 1f, 1f, 1f) } },
            { "entity.cow.hurt", new[] { new LuckyMobAudioClip("mob_cow_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cow_hurt2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cow_hurt3", 1f, 1f, 1f) } },
            { "entity.cow.step", new[] { new LuckyMobAudioClip("mob_cow_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cow_step2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cow_step3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_cow_step4", 1f, 1f, 1f) } },
            { "entity.creeper.death", new[] { new LuckyMobAudioClip("mob_creeper_death", 1f, 1f, 1f) } },
            { "entity.creeper.hurt", new[] { new LuckyMobAudioClip("mob_creeper_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_creeper_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_creeper_say3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_creeper_say4", 1f, 1f, 1f) } },
            { "entity.ghast.ambient", new[] { new LuckyMobAudioClip("mob_ghast_moan1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_ghast_moan2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_ghast_moan3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_ghast_moan4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_ghast_moan5", 1f, 1f, 1f), new LuckyMobAudioClip("mob_ghast_moan6", 1f, 1f, 1f), new LuckyMobAudioClip("mob_ghast_moan7", 1f, 1f, 1f) } },
            { "entity.ghast.death", new[] { new LuckyMobAudioClip("mob_ghast_death", 1f, 1f, 1f) } },
            { "entity.ghast.hurt", new[] { new LuckyMobAudioClip("mob_ghast_scream1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_ghast_scream2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_ghast_scream3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_ghast_scream4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_ghast_scream5", 1f, 1f, 1f) } },
            { "entity.ghast.scream", new[] { new LuckyMobAudioClip("mob_ghast_affectionate_scream", 1f, 1f, 1f) } },
            { "entity.ghast.shoot", new[] { new LuckyMobAudioClip("mob_ghast_fireball4", 1f, 1f, 1f) } },
            { "entity.ghast.warn", new[] { new LuckyMobAudioClip("mob_ghast_charge", 1f, 1f, 1f) } },
            { "entity.horse.ambient", new[] { new LuckyMobAudioClip("mob_horse_idle1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_idle2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_idle3", 1f, 1f, 1f) } },
            { "entity.horse.death", new[] { new LuckyMobAudioClip("mob_horse_death", 1f, 1f, 1f) } },
            { "entity.horse.eat", new[] { new LuckyMobAudioClip("entity_horse_eat1", 1f, 1f, 1f), new LuckyMobAudioClip("entity_horse_eat2", 1f, 1f, 1f), new LuckyMobAudioClip("entity_horse_eat3", 1f, 1f, 1f), new LuckyMobAudioClip("entity_horse_eat4", 1f, 1f, 1f), new LuckyMobAudioClip("entity_horse_eat5", 1f, 1f, 1f) } },
            { "entity.horse.hurt", new[] { new LuckyMobAudioClip("mob_horse_hit1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_hit2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_hit3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_hit4", 1f, 1f, 1f) } },
            { "entity.horse.jump", new[] { new LuckyMobAudioClip("mob_horse_jump", 1f, 1f, 1f) } },
            { "entity.horse.step", new[] { new LuckyMobAudioClip("mob_horse_soft1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_soft2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_soft3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_soft4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_soft5", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_soft6", 1f, 1f, 1f) } },
            { "entity.llama.ambient", new[] { new LuckyMobAudioClip("mob_llama_idle1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_idle2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_idle3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_idle4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_idle5", 1f, 1f, 1f) } },
            { "entity.llama.death", new[] { new LuckyMobAudioClip("mob_llama_death1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_death2", 1f, 1f, 1f) } },
            { "entity.llama.eat", new[] { new LuckyMobAudioClip("mob_llama_eat1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_eat2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_eat3", 1f, 1f, 1f) } },
            { "entity.llama.hurt", new[] { new LuckyMobAudioClip("mob_llama_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_hurt2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_hurt3", 1f, 1f, 1f) } },
            { "entity.llama.spit", new[] { new LuckyMobAudioClip("mob_llama_spit1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_spit2", 1f, 1f, 1f) } },
            { "entity.llama.step", new[] { new LuckyMobAudioClip("mob_llama_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_step2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_step3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_step4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_llama_step5", 1f, 1f, 1f) } },
            { "entity.magma_cube.death", new[] { new LuckyMobAudioClip("mob_slime_big1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big4", 1f, 1f, 1f) } },
            { "entity.magma_cube.death_small", new[] { new LuckyMobAudioClip("mob_slime_small1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small5", 1f, 1f, 1f) } },
            { "entity.magma_cube.hurt", new[] { new LuckyMobAudioClip("mob_slime_big1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big4", 1f, 1f, 1f) } },
            { "entity.magma_cube.hurt_small", new[] { new LuckyMobAudioClip("mob_slime_small1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small5", 1f, 1f, 1f) } },
            { "entity.magma_cube.jump", new[] { new LuckyMobAudioClip("mob_magmacube_jump1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_magmacube_jump2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_magmacube_jump3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_magmacube_jump4", 1f, 1f, 1f) } },
            { "entity.magma_cube.squish", new[] { new LuckyMobAudioClip("mob_magmacube_big1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_magmacube_big2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_magmacube_big3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_magmacube_big4", 1f, 1f, 1f) } },
            { "entity.magma_cube.squish_small", new[] { new LuckyMobAudioClip("mob_magmacube_small1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_magmacube_small2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_magmacube_small3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_magmacube_small4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_magmacube_small5", 1f, 1f, 1f) } },
            { "entity.pig.ambient", new[] { new LuckyMobAudioClip("mob_pig_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_pig_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_pig_say3", 1f, 1f, 1f) } },
            { "entity.pig.death", new[] { new LuckyMobAudioClip("mob_pig_death", 1f, 1f, 1f) } },
            { "entity.pig.hurt", new[] { new LuckyMobAudioClip("mob_pig_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_pig_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_pig_say3", 1f, 1f, 1f) } },
            { "entity.pig.step", new[] { new LuckyMobAudioClip("mob_pig_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_pig_step2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_pig_step3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_pig_step4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_pig_step5", 1f, 1f, 1f) } },
            { "entity.rabbit.ambient", new[] { new LuckyMobAudioClip("mob_rabbit_idle1", 0.25f, 1f, 1f), new LuckyMobAudioClip("mob_rabbit_idle2", 0.25f, 1f, 1f), new LuckyMobAudioClip("mob_rabbit_idle3", 0.25f, 1f, 1f), new LuckyMobAudioClip("mob_rabbit_idle4", 0.25f, 1f, 1f) } },
            { "entity.rabbit.attack", new[] { new LuckyMobAudioClip("entity_rabbit_attack1", 1f, 1f, 1f), new LuckyMobAudioClip("entity_rabbit_attack2", 1f, 1f, 1f), new LuckyMobAudioClip("entity_rabbit_attack3", 1f, 1f, 1f), new LuckyMobAudioClip("entity_rabbit_attack4", 1f, 1f, 1f) } },
            { "entity.rabbit.death", new[] { new LuckyMobAudioClip("mob_rabbit_bunnymurder", 0.5f, 1f, 1f) } },
            { "entity.rabbit.hurt", new[] { new LuckyMobAudioClip("mob_rabbit_hurt1", 0.5f, 1f, 1f), new LuckyMobAudioClip("mob_rabbit_hurt2", 0.5f, 1f, 1f), new LuckyMobAudioClip("mob_rabbit_hurt3", 0.5f, 1f, 1f), new LuckyMobAudioClip("mob_rabbit_hurt4", 0.5f, 1f, 1f) } },
            { "entity.rabbit.jump", new[] { new LuckyMobAudioClip("mob_rabbit_hop1", 0.1f, 1f, 1f), new LuckyMobAudioClip("mob_rabbit_hop2", 0.1f, 1f, 1f), new LuckyMobAudioClip("mob_rabbit_hop3", 0.1f, 1f, 1f), new LuckyMobAudioClip("mob_rabbit_hop4", 0.1f, 1f, 1f) } },
            { "entity.sheep.ambient", new[] { new LuckyMobAudioClip("mob_sheep_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_sheep_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_sheep_say3", 1f, 1f, 1f) } },
            { "entity.sheep.death", new[] { new LuckyMobAudioClip("mob_sheep_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_sheep_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_sheep_say3", 1f, 1f, 1f) } },
            { "entity.sheep.hurt", new[] { new LuckyMobAudioClip("mob_sheep_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_sheep_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_sheep_say3", 1f, 1f, 1f) } },
            { "entity.sheep.step", new[] { new LuckyMobAudioClip("mob_sheep_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_sheep_step2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_sheep_step3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_sheep_step4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_sheep_step5", 1f, 1f, 1f) } },
            { "entity.skeleton_horse.ambient", new[] { new LuckyMobAudioClip("mob_horse_skeleton_idle1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_skeleton_idle2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_skeleton_idle3", 1f, 1f, 1f) } },
            { "entity.skeleton_horse.death", new[] { new LuckyMobAudioClip("mob_horse_skeleton_death", 1f, 1f, 1f) } },
            { "entity.skeleton_horse.hurt", new[] { new LuckyMobAudioClip("mob_horse_skeleton_hit1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_skeleton_hit2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_skeleton_hit3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_skeleton_hit4", 1f, 1f, 1f) } },
            { "entity.slime.attack", new[] { new LuckyMobAudioClip("mob_slime_attack1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_attack2", 1f, 1f, 1f) } },
            { "entity.slime.death", new[] { new LuckyMobAudioClip("mob_slime_big1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big4", 1f, 1f, 1f) } },
            { "entity.slime.death_small", new[] { new LuckyMobAudioClip("mob_slime_small1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small5", 1f, 1f, 1f) } },
            { "entity.slime.hurt", new[] { new LuckyMobAudioClip("mob_slime_big1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big4", 1f, 1f, 1f) } },
            { "entity.slime.hurt_small", new[] { new LuckyMobAudioClip("mob_slime_small1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small5", 1f, 1f, 1f) } },
            { "entity.slime.jump", new[] { new LuckyMobAudioClip("mob_slime_big1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big4", 1f, 1f, 1f) } },
            { "entity.slime.jump_small", new[] { new LuckyMobAudioClip("mob_slime_small1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small5", 1f, 1f, 1f) } },
            { "entity.slime.squish", new[] { new LuckyMobAudioClip("mob_slime_big1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_big4", 1f, 1f, 1f) } },
            { "entity.slime.squish_small", new[] { new LuckyMobAudioClip("mob_slime_small1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_slime_small5", 1f, 1f, 1f) } },
            { "entity.squid.ambient", new[] { new LuckyMobAudioClip("entity_squid_ambient1", 1f, 1f, 1f), new LuckyMobAudioClip("entity_squid_ambient2", 1f, 1f, 1f), new LuckyMobAudioClip("entity_squid_ambient3", 1f, 1f, 1f), new LuckyMobAudioClip("entity_squid_ambient4", 1f, 1f, 1f), new LuckyMobAudioClip("entity_squid_ambient5", 1f, 1f, 1f) } },
            { "entity.squid.death", new[] { new LuckyMobAudioClip("entity_squid_death1", 1f, 1f, 1f), new LuckyMobAudioClip("entity_squid_death2", 1f, 1f, 1f), new LuckyMobAudioClip("entity_squid_death3", 1f, 1f, 1f) } },
            { "entity.squid.hurt", new[] { new LuckyMobAudioClip("entity_squid_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("entity_squid_hurt2", 1f, 1f, 1f), new LuckyMobAudioClip("entity_squid_hurt3", 1f, 1f, 1f), new LuckyMobAudioClip("entity_squid_hurt4", 1f, 1f, 1f) } },
            { "entity.villager.ambient", new[] { new LuckyMobAudioClip("mob_villager_idle1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_villager_idle2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_villager_idle3", 1f, 1f, 1f) } },
            { "entity.villager.death", new[] { new LuckyMobAudioClip("mob_villager_death", 1f, 1f, 1f) } },
            { "entity.villager.hurt", new[] { new LuckyMobAudioClip("mob_villager_hit1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_villager_hit2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_villager_hit3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_villager_hit4", 1f, 1f, 1f) } },
            { "entity.witch.ambient", new[] { new LuckyMobAudioClip("entity_witch_ambient1", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_ambient2", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_ambient3", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_ambient4", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_ambient5", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_ambient5", 1f, 0.9f, 1f) } },
            { "entity.witch.death", new[] { new LuckyMobAudioClip("entity_witch_death1", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_death2", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_death3", 1f, 1f, 1f) } },
            { "entity.witch.drink", new[] { new LuckyMobAudioClip("entity_witch_drink1", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_drink2", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_drink3", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_drink4", 1f, 1f, 1f) } },
            { "entity.witch.hurt", new[] { new LuckyMobAudioClip("entity_witch_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_hurt2", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_hurt3", 1f, 1f, 1f) } },
            { "entity.witch.throw", new[] { new LuckyMobAudioClip("entity_witch_throw1", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_throw2", 1f, 1f, 1f), new LuckyMobAudioClip("entity_witch_throw3", 1f, 1f, 1f) } },
            { "entity.wolf.ambient", new[] { new LuckyMobAudioClip("mob_wolf_bark1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wolf_bark2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wolf_bark3", 1f, 1f, 1f) } },
            { "entity.wolf.death", new[] { new LuckyMobAudioClip("mob_wolf_death", 1f, 1f, 1f) } },
            { "entity.wolf.growl", new[] { new LuckyMobAudioClip("mob_wolf_growl1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wolf_growl2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wolf_growl3", 1f, 1f, 1f) } },
            { "entity.wolf.hurt", new[] { new LuckyMobAudioClip("mob_wolf_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wolf_hurt2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wolf_hurt3", 1f, 1f, 1f) } },
            { "entity.wolf.pant", new[] { new LuckyMobAudioClip("mob_wolf_panting", 1f, 1f, 1f) } },
            { "entity.wolf.step", new[] { new LuckyMobAudioClip("mob_wolf_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wolf_step2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wolf_step3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wolf_step4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wolf_step5", 1f, 1f, 1f) } },
            { "entity.zombie.ambient", new[] { new LuckyMobAudioClip("mob_zombie_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_zombie_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_zombie_say3", 1f, 1f, 1f) } },
            { "entity.zombie.death", new[] { new LuckyMobAudioClip("mob_zombie_death", 1f, 1f, 1f) } },
            { "entity.zombie.hurt", new[] { new LuckyMobAudioClip("mob_zombie_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_zombie_hurt2", 1f, 1f, 1f) } },
            { "entity.zombie.step", new[] { new LuckyMobAudioClip("mob_zombie_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_zombie_step2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_zombie_step3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_zombie_step4", 1f, 1f, 1f), new LuckyMobAudioClip("mob_zombie_step5", 1f, 1f, 1f) } },
            { "entity.zombie_horse.ambient", new[] { new LuckyMobAudioClip("mob_horse_zombie_idle1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_zombie_idle2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_zombie_idle3", 1f, 1f, 1f) } },
            { "entity.zombie_horse.death", new[] { new LuckyMobAudioClip("mob_horse_zombie_death", 1f, 1f, 1f) } },
            { "entity.zombie_horse.hurt", new[] { new LuckyMobAudioClip("mob_horse_zombie_hit1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_zombie_hit2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_zombie_hit3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_horse_zombie_hit4", 1f, 1f, 1f) } },
            { "entity.endermite.ambient", new[] { new LuckyMobAudioClip("mob_silverfish_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_say3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_say4", 1f, 1f, 1f) } },
            { "entity.endermite.death", new[] { new LuckyMobAudioClip("mob_silverfish_kill", 1f, 1f, 1f) } },
            { "entity.endermite.hurt", new[] { new LuckyMobAudioClip("mob_silverfish_hit1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_hit2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_hit3", 1f, 1f, 1f) } },
            { "entity.endermite.step", new[] { new LuckyMobAudioClip("mob_silverfish_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_step2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_step3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_step4", 1f, 1f, 1f) } },
            { "entity.guardian.ambient_land", new[] { new LuckyMobAudioClip("mob_guardian_land_idle1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_guardian_land_idle2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_guardian_land_idle3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_guardian_land_idle4", 1f, 1f, 1f) } },
            { "entity.guardian.attack", new[] { new LuckyMobAudioClip("mob_guardian_attack_loop", 1f, 1f, 1f) } },
            { "entity.guardian.death_land", new[] { new LuckyMobAudioClip("mob_guardian_land_death", 1f, 1f, 1f) } },
            { "entity.guardian.flop", new[] { new LuckyMobAudioClip("mob_guardian_flop1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_guardian_flop2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_guardian_flop3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_guardian_flop4", 1f, 1f, 1f) } },
            { "entity.guardian.hurt_land", new[] { new LuckyMobAudioClip("mob_guardian_land_hit1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_guardian_land_hit2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_guardian_land_hit3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_guardian_land_hit4", 1f, 1f, 1f) } },
            { "entity.silverfish.ambient", new[] { new LuckyMobAudioClip("mob_silverfish_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_say3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_say4", 1f, 1f, 1f) } },
            { "entity.silverfish.death", new[] { new LuckyMobAudioClip("mob_silverfish_kill", 1f, 1f, 1f) } },
            { "entity.silverfish.hurt", new[] { new LuckyMobAudioClip("mob_silverfish_hit1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_hit2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_hit3", 1f, 1f, 1f) } },
            { "entity.silverfish.step", new[] { new LuckyMobAudioClip("mob_silverfish_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_step2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_step3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_silverfish_step4", 1f, 1f, 1f) } },
            { "entity.skeleton.ambient", new[] { new LuckyMobAudioClip("mob_skeleton_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_skeleton_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_skeleton_say3", 1f, 1f, 1f) } },
            { "entity.skeleton.death", new[] { new LuckyMobAudioClip("mob_skeleton_death", 1f, 1f, 1f) } },
            { "entity.skeleton.hurt", new[] { new LuckyMobAudioClip("mob_skeleton_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_skeleton_hurt2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_skeleton_hurt3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_skeleton_hurt4", 1f, 1f, 1f) } },
            { "entity.skeleton.shoot", new[] { new LuckyMobAudioClip("random_bow", 1f, 1f, 1f) } },
            { "entity.skeleton.step", new[] { new LuckyMobAudioClip("mob_skeleton_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_skeleton_step2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_skeleton_step3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_skeleton_step4", 1f, 1f, 1f) } },
            { "entity.spider.ambient", new[] { new LuckyMobAudioClip("mob_spider_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_spider_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_spider_say3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_spider_say4", 1f, 1f, 1f) } },
            { "entity.spider.death", new[] { new LuckyMobAudioClip("mob_spider_death", 1f, 1f, 1f) } },
            { "entity.spider.hurt", new[] { new LuckyMobAudioClip("mob_spider_say1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_spider_say2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_spider_say3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_spider_say4", 1f, 1f, 1f) } },
            { "entity.spider.step", new[] { new LuckyMobAudioClip("mob_spider_step1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_spider_step2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_spider_step3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_spider_step4", 1f, 1f, 1f) } },
            { "entity.wither.ambient", new[] { new LuckyMobAudioClip("mob_wither_idle1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wither_idle2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wither_idle3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wither_idle4", 1f, 1f, 1f) } },
            { "entity.wither.death", new[] { new LuckyMobAudioClip("mob_wither_death", 1f, 1f, 1f) } },
            { "entity.wither.hurt", new[] { new LuckyMobAudioClip("mob_wither_hurt1", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wither_hurt2", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wither_hurt3", 1f, 1f, 1f), new LuckyMobAudioClip("mob_wither_hurt4", 1f, 1f, 1f) } },
            { "entity.wither.shoot", new[] { new LuckyMobAudioClip("mob_wither_shoot", 1f, 1f, 1f) } },
            { "entity.wither.spawn", new[] { new LuckyMobAudioClip("mob_wither_spawn", 1f, 1f, 1f) } },
        };

        /// <summary>
        /// Builds the lookup key in three steps: pick a family name from the kind, adjust the
        /// action for one special case, then join them as "entity." + family + "." + action. For
        /// example Key(CaveSpider, "hurt") picks family "spider" and returns "entity.spider.hurt",
        /// which exists in the table. The method never consults Entries, so it can return a key
        /// that Find will not resolve, such as an action the table lacks for that family. A null
        /// action is concatenated as an empty string, giving a key ending in a dot, which has no
        /// entry.
        /// </summary>
        internal static string Key(LuckyMobKind kind, string action)
        {
            // Declared without a value; each branch of the switch below assigns it before the
            // break, which is what lets the compiler accept its use in the return statement.
            string family;
            // Switches on the kind's name as text rather than on the enum value, so the cases
            // compare against the exact member names; renaming a member without updating its case
            // string silently sends it to the default branch.
            switch (kind.ToString())
            {
                // Variants that share another mob's sounds are listed here so they resolve to that
                // mob's family instead of their own lowercased name, which has no table entries.
                case "GiantZombie":
                // Both this case and the one above fall through to the same assignment, so
                // GiantZombie and Bob both produce keys like "entity.zombie.step" or
                // "entity.zombie.death".
                case "Bob":
                    family = "zombie";
                    break;
                // KillerRabbit reuses the rabbit set; for example Key(KillerRabbit, "attack")
                // gives "entity.rabbit.attack".
                case "KillerRabbit":
                    family = "rabbit";
                    break;
                // CaveSpider has no keys of its own, so it borrows the spider family;
                // Key(CaveSpider, "step") gives "entity.spider.step".
                case "CaveSpider":
                    family = "spider";
                    break;
                // The default branch would lowercase "MagmaCube" to "magmacube", which matches no
                // key; the explicit case supplies the underscore spelling that the table uses, for
                // example "entity.magma_cube.jump".
                case "MagmaCube":
                    family = "magma_cube";
                    break;
                // Same reason as MagmaCube: lowercasing alone would give "skeletonhorse", while
                // the table stores "entity.skeleton_horse.ambient", "death" and "hurt".
                case "SkeletonHorse":
                    family = "skeleton_horse";
                    break;
                // Produces "zombie_horse" so keys such as "entity.zombie_horse.hurt" are found;
                // without it the default branch would yield "zombiehorse" and every lookup for
                // this kind would return null.
                case "ZombieHorse":
                    family = "zombie_horse";
                    break;
                // Every other kind is expected to have a one-word name whose lowercase form
                // matches a family in the table, for example "Wolf" becomes "wolf" and "Witch"
                // becomes "witch".
                default:
                    // ToLowerInvariant lowercases the same way on every machine, so the family
                    // spelling does not change with the user's culture settings. A kind with a
                    // multi-word name that is not listed above would be joined without an
                    // underscore and would not match any two-word family key.
                    family = kind.ToString().ToLowerInvariant();
                    break;
            }
            // The guardian entries in the table exist only in land variants for ambient, hurt and
            // death, while attack and flop keep their plain names. This check rewrites just those
            // three actions so that Key(Guardian, "hurt") becomes "entity.guardian.hurt_land";
            // Key(Guardian, "flop") stays "entity.guardian.flop". The comparison is exact and
            // case-sensitive, so "Hurt" or "death_land" passed in would not be rewritten.
            if (kind == LuckyMobKind.Guardian && (action == "ambient" || action == "hurt" || action == "death"))
            {
                // Appends to the local copy of the parameter only; the caller's string is not
                // affected. With action "ambient" this gives "ambient_land", matching
                // "entity.guardian.ambient_land".
                action += "_land";
            }
            // Joins the parts with dots in the fixed order the table's keys use; for kind Pig and
            // action "step" the result is "entity.pig.step", which maps to five step clips.
            return "entity." + family + "." + action;
        }

        /// <summary>
        /// Returns the clip array stored for the key, or null when the key is absent, so callers
        /// must check for null before picking a clip. The lookup uses the dictionary's default
        /// string comparison, which is case-sensitive, so "Entity.Pig.Step" does not match
        /// "entity.pig.step". A null key makes the dictionary throw ArgumentNullException instead
        /// of returning null.
        /// </summary>
        internal static LuckyMobAudioClip[] Find(string key)
        {
            // Receives the array from TryGetValue; when the key is missing TryGetValue leaves it
            // at its default of null, but the conditional below returns null explicitly either
            // way.
            LuckyMobAudioClip[] clips;
            // Returns the array object held in the table itself, not a copy, so a caller that
            // writes into the returned array changes what every later Find for that key and for
            // nothing else returns, since each key has its own array.
            return Entries.TryGetValue(key, out clips) ? clips : null;
        }
    }
}
