/*
 * Builds the built-in raid presets as a new RaidDatabase. BuildDefaultDatabase sets the global
 * settings, then calls four private builders in a fixed order, and each one appends raids to the
 * same list. Every wave is made by MakeWave, which maps its positional arguments onto a
 * WaveDefinition and fixes the fields that no caller changes. Each raid is gated by lists of
 * paired key names. Across the raids of a group, one raid's exclusion pair usually reappears as a
 * later raid's required pair. Apart from the shared AllLandBiomes field, which is only ever
 * copied, no state lasts beyond a call.
 */
using System.Collections.Generic;

namespace RaidMaster.Models
{
    /// <summary>
    /// The class has no instance state and cannot be instantiated. Its one field, AllLandBiomes, is
    /// read-only and is only ever passed to the List&lt;string&gt; copy constructor. The builders
    /// are static methods that take the target list as a parameter instead of writing to a field,
    /// so BuildDefaultDatabase is the only entry point.
    /// </summary>
    public static class DefaultRaidPresets
    {
        /// <summary>
        /// Each call returns a newly built database, and every raid, wave and list in it is created
        /// during that call. A caller can therefore edit or save the result without affecting the
        /// next call. The result holds 29 raids in this order: 9 Standard Split, 4 Veteran
        /// Escalation, 9 Wilderness Ambush and 7 Apocalypse. Raid names are distinct across all 29,
        /// and each raid's Category string matches the builder that added it.
        /// </summary>
        public static RaidDatabase BuildDefaultDatabase()
        {
            // Only the schema version is set in this initializer. Global and Raids are assigned by
            // the statements that follow, so until then they hold whatever RaidDatabase's own
            // initializers give them.
            RaidDatabase db = new RaidDatabase { SchemaVersion = 1 };
            // The global spawn radii of 40 to 80 are stored even though OverrideGlobalSpawnRadius
            // is false. They are separate from the per-wave radii passed to MakeWave, which range
            // from 12 to 80 in this file and are written onto every wave whatever this flag holds.
            // CheckIntervalMinutes and MinCooldownMinutes are both 15. Like every duration,
            // frequency and chance value in the file, they are floats.
            db.Global = new GlobalRaidSettings
            {
                AutoRaidsPaused = false,
                UseIndividualRaidChecks = false,
                CheckIntervalMinutes = 15f,
                TriggerChancePercent = 50f,
                MinCooldownMinutes = 15f,
                Progression = ProgressionMode.PlayerKeys,
                SiegeBreaker = SiegeBreakerMode.Off,
                OverrideGlobalSpawnRadius = false,
                GlobalSpawnRadiusMin = 40f,
                GlobalSpawnRadiusMax = 80f,
                KeepVanillaNonRandomEvents = true
            };
            // Raids must already be a list when the four builders run, because each builder only
            // calls Add on the list it receives. All four receive this same instance, so their
            // raids end up in one list in call order.
            db.Raids = new List<RaidDefinition>();

            // The call order sets the list order. Code that walks db.Raids by index meets the
            // Standard Split raids first and the Apocalypse raids last. Reordering these calls
            // reorders the database without changing any raid.
            AddStandardSplitRaids(db.Raids);
            AddVeteranEscalations(db.Raids);
            AddWildernessAmbushes(db.Raids);
            AddApocalypseRaids(db.Raids);

            // The database is returned as built. Nothing checks raid names, wave names or key
            // lists, so the patterns described in the builders come only from the literal values
            // written there.
            return db;
        }

        /// <summary>
        /// Maps its arguments by position onto a WaveDefinition, in this order: name, prefab, level
        /// range, spawn interval, chance per interval, spawn distance, radius range, group size
        /// range, spawn cap, inside-base flag and hunt flag. Most arguments are numbers, so
        /// swapping two neighbours still compiles. For example, MakeWave("BreachNecks", "Neck", 1,
        /// 2, 25f, 35f, 10f, 20f, 50f, 1, 2, 2, true) gives levels 1 to 2, interval 25, chance 35,
        /// distance 10, radius 20 to 50, group 1 to 2, MaxSpawned 2 and InsidePlayerBase true.
        /// </summary>
        private static WaveDefinition MakeWave(string name, string prefab, int minLvl, int maxLvl, float interval, float chance, float dist, float radMin, float radMax, int grpMin, int grpMax, int maxSpawn, bool insideBase, bool hunt = true)
        {
            // Enabled is always true and GroupRadius is always 4, since neither is a parameter. No
            // call in this file passes the optional hunt argument, so every preset wave has
            // HuntPlayer true. The level, radius and group pairs are stored exactly as passed,
            // with no check. In every call here, each minimum is at most its maximum, and
            // MaxSpawned is at least GroupSizeMax.
            return new WaveDefinition
            {
                Name = name, PrefabName = prefab, Enabled = true,
                MinLevel = minLvl, MaxLevel = maxLvl,
                SpawnInterval = interval, SpawnChancePerInterval = chance,
                SpawnDistance = dist, SpawnRadiusMin = radMin, SpawnRadiusMax = radMax,
                GroupSizeMin = grpMin, GroupSizeMax = grpMax, GroupRadius = 4f,
                MaxSpawned = maxSpawn, InsidePlayerBase = insideBase, HuntPlayer = hunt
            };
        }

        /// <summary>
        /// Appends the nine Standard Split raids. All have frequency 46 and chance 20, and all but
        /// wolves are NearBaseOnly. Perimeter waves are outside the base, with minimum radius 40 or
        /// 45 and chance 60 to 85. Breach waves are inside the base, with minimum radius 15 or 20
        /// and chance 25 to 45. The key pairs form a chain: army_eikthyr excludes the eikthyr pair
        /// that army_theforest requires. army_theforest in turn excludes the gdking pair that
        /// foresttrolls and army_bonemass require, and so on up to army_charred. foresttrolls and
        /// wolves have no exclusion list.
        /// </summary>
        private static void AddStandardSplitRaids(List<RaidDefinition> list)
        {
            // 1. Army Eikthyr
            list.Add(new RaidDefinition {
                Name = "army_eikthyr", Category = "Standard Split", Duration = 90f, NearBaseOnly = true,
                RaidFrequencyMinutes = 46f, RaidChancePercent = 20f, Biomes = new List<string> { "Meadows", "BlackForest" },
                NotRequiredKeysAny = new List<string> { "defeated_eikthyr", "GP_Eikthyr" },
                StartMessage = "Eikthyr rallies the creatures of the forest", EndMessage = "The creatures are calming down",
                Waves = new List<WaveDefinition> {
                    MakeWave("PerimeterBoars", "Boar", 1, 1, 12f, 80f, 15f, 40f, 70f, 2, 3, 5, false),
                    MakeWave("BreachNecks", "Neck", 1, 2, 25f, 35f, 10f, 20f, 50f, 1, 2, 2, true)
                }
            });

            // 2. Army The Forest
            list.Add(new RaidDefinition {
                Name = "army_theforest", Category = "Standard Split", Duration = 120f, NearBaseOnly = true,
                RaidFrequencyMinutes = 46f, RaidChancePercent = 20f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_eikthyr", "GP_Eikthyr" },
                NotRequiredKeysAny = new List<string> { "defeated_gdking", "GP_TheElder" },
                StartMessage = "The forest is moving...", EndMessage = "The forest rests again",
                Waves = new List<WaveDefinition> {
                    MakeWave("PerimeterGreydwarfs", "Greydwarf", 1, 2, 10f, 80f, 15f, 45f, 75f, 2, 4, 7, false),
                    MakeWave("BreachBrutes", "Greydwarf_Elite", 1, 1, 30f, 35f, 12f, 20f, 55f, 1, 1, 2, true),
                    MakeWave("BreachShamans", "Greydwarf_Shaman", 1, 1, 35f, 30f, 12f, 20f, 55f, 1, 1, 2, true)
                }
            });

            // 3. Forest Trolls
            list.Add(new RaidDefinition {
                Name = "foresttrolls", Category = "Standard Split", Duration = 90f, NearBaseOnly = true,
                RaidFrequencyMinutes = 46f, RaidChancePercent = 20f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_gdking", "GP_TheElder" },
                StartMessage = "The ground is shaking", EndMessage = "The shaking subsides",
                Waves = new List<WaveDefinition> {
                    MakeWave("PerimeterTrolls", "Troll", 1, 1, 20f, 80f, 25f, 45f, 80f, 1, 2, 2, false),
                    MakeWave("BreachTroll", "Troll", 1, 1, 45f, 25f, 20f, 20f, 50f, 1, 1, 1, true)
                }
            });

            // 4. Army Bonemass
            list.Add(new RaidDefinition {
                Name = "army_bonemass", Category = "Standard Split", Duration = 120f, NearBaseOnly = true,
                RaidFrequencyMinutes = 46f, RaidChancePercent = 20f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_gdking", "GP_TheElder" },
                NotRequiredKeysAny = new List<string> { "defeated_bonemass", "GP_Bonemass" },
                StartMessage = "A foul smell from the swamp", EndMessage = "The smell is gone",
                Waves = new List<WaveDefinition> {
                    MakeWave("PerimeterDraugr", "Draugr", 1, 2, 12f, 80f, 15f, 45f, 75f, 2, 3, 6, false),
                    MakeWave("PerimeterSkeletons", "Skeleton", 1, 2, 15f, 75f, 15f, 45f, 75f, 2, 3, 5, false),
                    MakeWave("BreachDraugr", "Draugr", 1, 2, 30f, 35f, 12f, 20f, 55f, 1, 2, 2, true)
                }
            });

            // 5. Army Moder
            list.Add(new RaidDefinition {
                Name = "army_moder", Category = "Standard Split", Duration = 120f, NearBaseOnly = true,
                RaidFrequencyMinutes = 46f, RaidChancePercent = 20f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_bonemass", "GP_Bonemass" },
                NotRequiredKeysAny = new List<string> { "defeated_dragon", "GP_Moder" },
                StartMessage = "A cold wind blows from the mountains", EndMessage = "The freezing air is passing",
                Waves = new List<WaveDefinition> {
                    MakeWave("PerimeterDrakes", "Hatchling", 1, 1, 15f, 80f, 20f, 40f, 75f, 2, 3, 4, false),
                    MakeWave("BreachDrakes", "Hatchling", 1, 2, 30f, 40f, 15f, 20f, 50f, 1, 2, 2, true)
                }
            });

            // 6. Wolves
            list.Add(new RaidDefinition {
                Name = "wolves", Category = "Standard Split", Duration = 120f, NearBaseOnly = false,
                RaidFrequencyMinutes = 46f, RaidChancePercent = 20f, Biomes = new List<string> { "Mountain", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_bonemass", "GP_Bonemass" },
                StartMessage = "You are being hunted...", EndMessage = "The hunt is over",
                Waves = new List<WaveDefinition> {
                    MakeWave("PerimeterWolves", "Wolf", 1, 2, 10f, 85f, 15f, 40f, 70f, 2, 4, 7, false),
                    MakeWave("BreachWolves", "Wolf", 1, 2, 25f, 35f, 12f, 20f, 50f, 1, 2, 2, true)
                }
            });

            // 7. Army Goblin
            list.Add(new RaidDefinition {
                Name = "army_goblin", Category = "Standard Split", Duration = 120f, NearBaseOnly = true,
                RaidFrequencyMinutes = 46f, RaidChancePercent = 20f, Biomes = new List<string> { "Meadows", "BlackForest", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_dragon", "GP_Moder" },
                NotRequiredKeysAny = new List<string> { "defeated_goblinking", "GP_Yagluth" },
                StartMessage = "The horde is attacking", EndMessage = "The horde is retreating",
                Waves = new List<WaveDefinition> {
                    MakeWave("PerimeterFulings", "Fuling", 1, 2, 10f, 80f, 15f, 45f, 75f, 2, 4, 7, false),
                    MakeWave("PerimeterBerserk", "FulingBerserk", 1, 1, 30f, 60f, 20f, 45f, 75f, 1, 1, 2, false),
                    MakeWave("BreachFulings", "Fuling", 1, 2, 28f, 35f, 12f, 20f, 55f, 1, 2, 3, true)
                }
            });

            // 8. Army Gjall
            list.Add(new RaidDefinition {
                Name = "army_gjall", Category = "Standard Split", Duration = 120f, NearBaseOnly = true,
                RaidFrequencyMinutes = 46f, RaidChancePercent = 20f, Biomes = new List<string> { "Mistlands", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_goblinking", "GP_Yagluth" },
                NotRequiredKeysAny = new List<string> { "defeated_queen", "GP_Queen" },
                StartMessage = "What's up, Gjall?!", EndMessage = "The buzzing fades into the mist",
                Waves = new List<WaveDefinition> {
                    MakeWave("PerimeterGjall", "Gjall", 1, 1, 25f, 80f, 25f, 45f, 80f, 1, 1, 2, false),
                    MakeWave("BreachTicks", "Tick", 1, 2, 20f, 45f, 10f, 15f, 45f, 2, 3, 4, true)
                }
            });

            // 9. Army Charred
            list.Add(new RaidDefinition {
                Name = "army_charred", Category = "Standard Split", Duration = 120f, NearBaseOnly = true,
                RaidFrequencyMinutes = 46f, RaidChancePercent = 20f, 
                Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands" },
                RequiredKeysAny = new List<string> { "defeated_queen", "GP_Queen" },
                NotRequiredKeysAny = new List<string> { "defeated_fader", "GP_Fader" },
                StartMessage = "The dead are rising from the ashes", EndMessage = "The charred legion retreats",
                Waves = new List<WaveDefinition> {
                    MakeWave("PerimeterCharred", "Charred_Melee", 1, 2, 12f, 80f, 15f, 45f, 75f, 2, 3, 6, false),
                    MakeWave("PerimeterArchers", "Charred_Archer", 1, 2, 18f, 70f, 20f, 45f, 75f, 1, 2, 3, false),
                    MakeWave("BreachTwitchers", "Charred_Twitcher", 1, 2, 25f, 40f, 12f, 20f, 50f, 2, 3, 4, true)
                }
            });
        }

        /// <summary>
        /// Appends the four Veteran Escalation raids, each with frequency 90 and chance 12. Unlike
        /// the standard raids they have only RequiredKeysAny and no exclusion list. For example,
        /// army_eikthyr_veteran requires the same eikthyr pair that army_eikthyr excludes. Every
        /// wave here has levels 2 to 3 except VetBreachDraugr, which is fixed at 2 to 2. In each
        /// raid, only the last wave has InsidePlayerBase true.
        /// </summary>
        private static void AddVeteranEscalations(List<RaidDefinition> list)
        {
            // 10. Eikthyr Veteran
            list.Add(new RaidDefinition {
                Name = "army_eikthyr_veteran", Category = "Veteran Escalation", Duration = 110f, NearBaseOnly = true,
                RaidFrequencyMinutes = 90f, RaidChancePercent = 12f, Biomes = new List<string> { "Meadows", "BlackForest" },
                RequiredKeysAny = new List<string> { "defeated_eikthyr", "GP_Eikthyr" },
                StartMessage = "Eikthyr's ancient stampede shakes the valley!", EndMessage = "The veteran herd withdraws.",
                Waves = new List<WaveDefinition> {
                    MakeWave("VetBoars", "Boar", 2, 3, 12f, 85f, 15f, 45f, 75f, 2, 4, 6, false),
                    MakeWave("VetBreachNecks", "Neck", 2, 3, 25f, 45f, 12f, 20f, 50f, 1, 2, 3, true)
                }
            });

            // 11. The Forest Veteran
            list.Add(new RaidDefinition {
                Name = "army_theforest_veteran", Category = "Veteran Escalation", Duration = 120f, NearBaseOnly = true,
                RaidFrequencyMinutes = 90f, RaidChancePercent = 12f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_gdking", "GP_TheElder" },
                StartMessage = "An ancient fury stirs deep within the forest!", EndMessage = "The ancient fury subsides.",
                Waves = new List<WaveDefinition> {
                    MakeWave("VetGreydwarfs", "Greydwarf", 2, 3, 12f, 85f, 15f, 45f, 75f, 2, 4, 6, false),
                    MakeWave("VetBrutes", "Greydwarf_Elite", 2, 3, 22f, 75f, 18f, 45f, 75f, 1, 2, 3, false),
                    MakeWave("VetBreachShamans", "Greydwarf_Shaman", 2, 3, 35f, 35f, 12f, 20f, 50f, 1, 1, 2, true)
                }
            });

            // 12. Bonemass Veteran
            list.Add(new RaidDefinition {
                Name = "army_bonemass_veteran", Category = "Veteran Escalation", Duration = 120f, NearBaseOnly = true,
                RaidFrequencyMinutes = 90f, RaidChancePercent = 12f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_bonemass", "GP_Bonemass" },
                StartMessage = "A suffocating stench rises—Bonemass's elite dead march!", EndMessage = "The cursed dead sink back into the mud.",
                Waves = new List<WaveDefinition> {
                    MakeWave("VetDraugrElites", "Draugr_Elite", 2, 3, 15f, 85f, 15f, 45f, 75f, 2, 3, 5, false),
                    MakeWave("VetOozers", "BlobElite", 2, 3, 25f, 70f, 18f, 40f, 70f, 1, 2, 3, false),
                    MakeWave("VetBreachDraugr", "Draugr_Elite", 2, 2, 35f, 40f, 12f, 20f, 50f, 1, 1, 2, true)
                }
            });

            // 13. Moder Veteran
            list.Add(new RaidDefinition {
                Name = "army_moder_veteran", Category = "Veteran Escalation", Duration = 120f, NearBaseOnly = true,
                RaidFrequencyMinutes = 90f, RaidChancePercent = 12f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_dragon", "GP_Moder" },
                StartMessage = "Moder's apex brood descends in a howling blizzard!", EndMessage = "The mountain tempest clears.",
                Waves = new List<WaveDefinition> {
                    MakeWave("VetDrakes", "Hatchling", 2, 3, 15f, 85f, 20f, 40f, 75f, 2, 3, 5, false),
                    MakeWave("VetBreachFenrings", "Fenring", 2, 3, 30f, 45f, 15f, 20f, 50f, 1, 2, 2, true)
                }
            });
        }

        /// <summary>
        /// Appends the nine Wilderness Ambush raids. Each has Duration 20, NearBaseOnly false and
        /// chance 25, with frequency 60 except ambush_endgame_champions at 75. Every wave is
        /// outside the base, with interval 25 and chance per interval 100. Each wave's MaxSpawned
        /// equals its GroupSizeMax, as in 3, 4, 4 for WildBoarPack. The key pairs overlap instead
        /// of forming a strict chain: ambush_troll and ambush_draugr share a gdking requirement and
        /// a dragon exclusion. ambush_meadows has only an exclusion list. The last three raids have
        /// only a requirement list.
        /// </summary>
        private static void AddWildernessAmbushes(List<RaidDefinition> list)
        {
            // 14. Meadows Ambush
            list.Add(new RaidDefinition {
                Name = "ambush_meadows", Category = "Wilderness Ambush", Duration = 20f, NearBaseOnly = false,
                RaidFrequencyMinutes = 60f, RaidChancePercent = 25f, Biomes = new List<string> { "Meadows", "BlackForest" },
                NotRequiredKeysAny = new List<string> { "defeated_gdking", "GP_TheElder" },
                StartMessage = "Angry snorts rustle the tall grass—a wild pack charges!", EndMessage = "The wild pack retreats into the brush.",
                Waves = new List<WaveDefinition> {
                    MakeWave("WildBoarPack", "Boar", 1, 2, 25f, 100f, 30f, 30f, 55f, 3, 4, 4, false),
                    MakeWave("WildNeckPack", "Neck", 2, 3, 25f, 100f, 25f, 25f, 50f, 2, 3, 3, false)
                }
            });

            // 15. Greydwarf Stalkers
            list.Add(new RaidDefinition {
                Name = "ambush_greydwarfs", Category = "Wilderness Ambush", Duration = 20f, NearBaseOnly = false,
                RaidFrequencyMinutes = 60f, RaidChancePercent = 25f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp" },
                RequiredKeysAny = new List<string> { "defeated_eikthyr", "GP_Eikthyr" },
                NotRequiredKeysAny = new List<string> { "defeated_bonemass", "GP_Bonemass" },
                StartMessage = "Eyes glow in the brush—you are being ambushed!", EndMessage = "The ambushers scatter into the trees.",
                Waves = new List<WaveDefinition> {
                    MakeWave("StalkerPack", "Greydwarf", 1, 2, 25f, 100f, 30f, 30f, 55f, 3, 4, 4, false),
                    MakeWave("StalkerBrute", "Greydwarf_Elite", 1, 2, 25f, 100f, 35f, 35f, 60f, 1, 1, 1, false)
                }
            });

            // 16. Forest Troll
            list.Add(new RaidDefinition {
                Name = "ambush_troll", Category = "Wilderness Ambush", Duration = 20f, NearBaseOnly = false,
                RaidFrequencyMinutes = 60f, RaidChancePercent = 25f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_gdking", "GP_TheElder" },
                NotRequiredKeysAny = new List<string> { "defeated_dragon", "GP_Moder" },
                StartMessage = "Heavy footsteps echo right behind you...", EndMessage = "The forest grows still.",
                Waves = new List<WaveDefinition> {
                    MakeWave("RoamingTroll", "Troll", 1, 2, 25f, 100f, 40f, 35f, 65f, 1, 1, 1, false)
                }
            });

            // 17. Draugr Scouts
            list.Add(new RaidDefinition {
                Name = "ambush_draugr", Category = "Wilderness Ambush", Duration = 20f, NearBaseOnly = false,
                RaidFrequencyMinutes = 60f, RaidChancePercent = 25f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_gdking", "GP_TheElder" },
                NotRequiredKeysAny = new List<string> { "defeated_dragon", "GP_Moder" },
                StartMessage = "A wandering Draugr patrol has caught your scent!", EndMessage = "The patrol loses your trail.",
                Waves = new List<WaveDefinition> {
                    MakeWave("DraugrScouts", "Draugr", 1, 2, 25f, 100f, 30f, 30f, 55f, 2, 3, 3, false),
                    MakeWave("DraugrArcherScout", "Draugr_Ranged", 1, 2, 25f, 100f, 35f, 35f, 60f, 1, 2, 2, false)
                }
            });

            // 18. Stealth Fenring
            list.Add(new RaidDefinition {
                Name = "ambush_fenring", Category = "Wilderness Ambush", Duration = 20f, NearBaseOnly = false,
                RaidFrequencyMinutes = 60f, RaidChancePercent = 25f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_bonemass", "GP_Bonemass" },
                NotRequiredKeysAny = new List<string> { "defeated_goblinking", "GP_Yagluth" },
                StartMessage = "A chilling howl pierces the air—beasts are closing in!", EndMessage = "The predators vanish into the mist.",
                Waves = new List<WaveDefinition> {
                    MakeWave("HuntingWolves", "Wolf", 1, 2, 25f, 100f, 35f, 30f, 55f, 2, 3, 3, false),
                    MakeWave("AlphaFenring", "Fenring", 1, 2, 25f, 100f, 40f, 35f, 60f, 1, 1, 1, false)
                }
            });

            // 19. Fuling Headhunters
            list.Add(new RaidDefinition {
                Name = "ambush_fulings", Category = "Wilderness Ambush", Duration = 20f, NearBaseOnly = false,
                RaidFrequencyMinutes = 60f, RaidChancePercent = 25f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands" },
                RequiredKeysAny = new List<string> { "defeated_dragon", "GP_Moder" },
                NotRequiredKeysAny = new List<string> { "defeated_queen", "GP_Queen" },
                StartMessage = "Cackling laughter surrounds you—Fuling headhunters attack!", EndMessage = "The headhunters flee!",
                Waves = new List<WaveDefinition> {
                    MakeWave("FulingTrackers", "Fuling", 1, 2, 25f, 100f, 30f, 30f, 55f, 3, 4, 4, false),
                    MakeWave("FulingSpearThrower", "Fuling_Spear", 1, 2, 25f, 100f, 35f, 35f, 60f, 1, 2, 2, false)
                }
            });

            // 20. Seeker Scouts
            list.Add(new RaidDefinition {
                Name = "ambush_seekers", Category = "Wilderness Ambush", Duration = 20f, NearBaseOnly = false,
                RaidFrequencyMinutes = 60f, RaidChancePercent = 25f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands" },
                RequiredKeysAny = new List<string> { "defeated_goblinking", "GP_Yagluth" },
                StartMessage = "Chittering wings buzz overhead—a Seeker hunting swarm descends!", EndMessage = "The swarm buzzes back into the fog.",
                Waves = new List<WaveDefinition> {
                    MakeWave("SeekerScouts", "Seeker", 1, 2, 25f, 100f, 35f, 30f, 55f, 2, 3, 3, false),
                    MakeWave("SeekerBroodlings", "SeekerBrood", 1, 2, 25f, 100f, 30f, 25f, 50f, 2, 3, 3, false)
                }
            });

            // 21. Charred Deserters
            list.Add(new RaidDefinition {
                Name = "ambush_charred", Category = "Wilderness Ambush", Duration = 20f, NearBaseOnly = false,
                RaidFrequencyMinutes = 60f, RaidChancePercent = 25f,
                Biomes = new List<string>(AllLandBiomes),
                RequiredKeysAny = new List<string> { "defeated_queen", "GP_Queen" },
                StartMessage = "Cinders rain from the sky—a Charred vanguard locks onto you!", EndMessage = "The ash settles.",
                Waves = new List<WaveDefinition> {
                    MakeWave("CharredWarriors", "Charred_Melee", 1, 2, 25f, 100f, 35f, 30f, 55f, 2, 3, 3, false),
                    MakeWave("CharredMarksmen", "Charred_Archer", 1, 2, 25f, 100f, 40f, 35f, 60f, 1, 2, 2, false)
                }
            });

            // 22. Endgame Champions
            list.Add(new RaidDefinition {
                Name = "ambush_endgame_champions", Category = "Wilderness Ambush", Duration = 20f, NearBaseOnly = false,
                RaidFrequencyMinutes = 75f, RaidChancePercent = 25f,
                Biomes = new List<string>(AllLandBiomes),
                RequiredKeysAny = new List<string> { "defeated_fader", "GP_Fader" },
                StartMessage = "The realm trembles—Fader's Elite Remnants have tracked you down!", EndMessage = "The remnants turn to ash.",
                Waves = new List<WaveDefinition> {
                    MakeWave("EliteCharredExecutioners", "Charred_Melee", 2, 3, 25f, 100f, 35f, 30f, 55f, 2, 3, 3, false),
                    MakeWave("AsksvinPack", "Asksvin", 1, 2, 25f, 100f, 40f, 35f, 60f, 1, 2, 2, false)
                }
            });
        }

        /// <summary>
        /// Appends the seven Apocalypse raids. Each has frequency 120 and NearBaseOnly true, and
        /// their chance of 5 is the lowest in the file. Every wave is inside the base and spawns
        /// close, with minimum radius 12 to 18 and maximum 30 to 35, compared with 40 to 80 for the
        /// standard perimeter waves. Only apoc_mountain, apoc_mistlands and apoc_ashlands set
        /// ForceEnvironment. apoc_meadows has only an exclusion list, and apoc_ashlands has only a
        /// requirement list.
        /// </summary>
        private static void AddApocalypseRaids(List<RaidDefinition> list)
        {
            // 23. Meadows Apocalypse
            list.Add(new RaidDefinition {
                Name = "apoc_meadows", Category = "Apocalypse", Duration = 120f, NearBaseOnly = true,
                RaidFrequencyMinutes = 120f, RaidChancePercent = 5f, Biomes = new List<string> { "Meadows", "BlackForest" },
                NotRequiredKeysAny = new List<string> { "defeated_gdking", "GP_TheElder" },
                StartMessage = "YOUR WARDS SHATTER! Frenzied beasts erupt inside your walls!", EndMessage = "The wild breach collapses.",
                Waves = new List<WaveDefinition> {
                    MakeWave("ApocBoars", "Boar", 2, 3, 14f, 90f, 10f, 15f, 35f, 2, 4, 8, true),
                    MakeWave("ApocNecks", "Neck", 2, 3, 18f, 85f, 10f, 15f, 35f, 2, 3, 6, true)
                }
            });

            // 24. Black Forest Apocalypse
            list.Add(new RaidDefinition {
                Name = "apoc_blackforest", Category = "Apocalypse", Duration = 135f, NearBaseOnly = true,
                RaidFrequencyMinutes = 120f, RaidChancePercent = 5f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp" },
                RequiredKeysAny = new List<string> { "defeated_eikthyr", "GP_Eikthyr" },
                NotRequiredKeysAny = new List<string> { "defeated_bonemass", "GP_Bonemass" },
                StartMessage = "YOUR BASE PROTECTIONS FAIL! The Black Forest erupts inside your compound!", EndMessage = "The breach seals and the forest withdraws.",
                Waves = new List<WaveDefinition> {
                    MakeWave("ApocBrutes", "Greydwarf_Elite", 2, 3, 16f, 90f, 12f, 15f, 35f, 2, 3, 5, true),
                    MakeWave("ApocShamans", "Greydwarf_Shaman", 2, 3, 20f, 85f, 12f, 15f, 35f, 1, 2, 4, true),
                    MakeWave("ApocTroll", "Troll", 1, 2, 40f, 75f, 18f, 18f, 35f, 1, 1, 2, true)
                }
            });

            // 25. Swamp Apocalypse
            list.Add(new RaidDefinition {
                Name = "apoc_swamp", Category = "Apocalypse", Duration = 135f, NearBaseOnly = true,
                RaidFrequencyMinutes = 120f, RaidChancePercent = 5f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_gdking", "GP_TheElder" },
                NotRequiredKeysAny = new List<string> { "defeated_dragon", "GP_Moder" },
                StartMessage = "YOUR WARDS ROT AWAY! Undead horrors materialize inside your courtyard!", EndMessage = "The necrotic rift closes.",
                Waves = new List<WaveDefinition> {
                    MakeWave("ApocDraugrElites", "Draugr_Elite", 2, 3, 15f, 90f, 12f, 15f, 35f, 2, 3, 6, true),
                    MakeWave("ApocOozers", "BlobElite", 2, 3, 22f, 85f, 12f, 15f, 35f, 1, 2, 4, true),
                    MakeWave("ApocWraiths", "Wraith", 1, 2, 25f, 80f, 15f, 15f, 35f, 1, 2, 3, true)
                }
            });

            // 26. Mountain Apocalypse
            list.Add(new RaidDefinition {
                Name = "apoc_mountain", Category = "Apocalypse", Duration = 135f, NearBaseOnly = true,
                RaidFrequencyMinutes = 120f, RaidChancePercent = 5f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains" },
                RequiredKeysAny = new List<string> { "defeated_bonemass", "GP_Bonemass" },
                NotRequiredKeysAny = new List<string> { "defeated_goblinking", "GP_Yagluth" },
                StartMessage = "FROST SHATTERS YOUR WARDS! Mountain predators breach your inner walls!", EndMessage = "The frost rift collapses.",
                ForceEnvironment = "SnowStorm",
                Waves = new List<WaveDefinition> {
                    MakeWave("ApocWolves", "Wolf", 2, 3, 14f, 90f, 12f, 15f, 35f, 2, 3, 6, true),
                    MakeWave("ApocCultists", "Fenring_Cultist", 1, 2, 22f, 85f, 12f, 15f, 35f, 1, 2, 4, true),
                    MakeWave("ApocGolem", "StoneGolem", 1, 2, 45f, 75f, 18f, 18f, 35f, 1, 1, 2, true)
                }
            });

            // 27. Plains Apocalypse
            list.Add(new RaidDefinition {
                Name = "apoc_plains", Category = "Apocalypse", Duration = 150f, NearBaseOnly = true,
                RaidFrequencyMinutes = 120f, RaidChancePercent = 5f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands" },
                RequiredKeysAny = new List<string> { "defeated_dragon", "GP_Moder" },
                NotRequiredKeysAny = new List<string> { "defeated_queen", "GP_Queen" },
                StartMessage = "YOUR PERIMETER WARDS BURN! Fuling Berserkers teleport past your walls!", EndMessage = "The berserker breach is crushed.",
                Waves = new List<WaveDefinition> {
                    MakeWave("ApocFulings", "Fuling", 2, 3, 14f, 90f, 12f, 15f, 35f, 2, 4, 7, true),
                    MakeWave("ApocBerserkers", "FulingBerserk", 1, 2, 30f, 85f, 15f, 15f, 35f, 1, 2, 3, true),
                    MakeWave("ApocShamans", "FulingShaman", 1, 2, 22f, 85f, 12f, 15f, 35f, 1, 2, 3, true)
                }
            });

            // 28. Mistlands Apocalypse
            list.Add(new RaidDefinition {
                Name = "apoc_mistlands", Category = "Apocalypse", Duration = 150f, NearBaseOnly = true,
                RaidFrequencyMinutes = 120f, RaidChancePercent = 5f, Biomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands" },
                RequiredKeysAny = new List<string> { "defeated_goblinking", "GP_Yagluth" },
                NotRequiredKeysAny = new List<string> { "defeated_fader", "GP_Fader" },
                StartMessage = "THE HIVE BYPASSES YOUR WARDS! Seekers tear open a rift inside your base!", EndMessage = "The Hive rift collapses.",
                ForceEnvironment = "Misty",
                Waves = new List<WaveDefinition> {
                    MakeWave("ApocSeekers", "Seeker", 1, 2, 15f, 90f, 12f, 15f, 35f, 2, 3, 6, true),
                    MakeWave("ApocSoldiers", "SeekerBrute", 1, 2, 32f, 85f, 15f, 15f, 35f, 1, 1, 2, true),
                    MakeWave("ApocTicks", "Tick", 2, 3, 18f, 90f, 10f, 12f, 30f, 2, 4, 6, true)
                }
            });

            // 29. Ashlands Apocalypse
            list.Add(new RaidDefinition {
                Name = "apoc_ashlands", Category = "Apocalypse", Duration = 150f, NearBaseOnly = true,
                RaidFrequencyMinutes = 120f, RaidChancePercent = 5f,
                Biomes = new List<string>(AllLandBiomes),
                RequiredKeysAny = new List<string> { "defeated_queen", "GP_Queen" },
                StartMessage = "HELLFIRE CONSUMES YOUR WARDS! Ashlands horrors erupt inside your fortress!", EndMessage = "The hellfire rift extinguishes.",
                ForceEnvironment = "Ashrain",
                Waves = new List<WaveDefinition> {
                    MakeWave("ApocCharred", "Charred_Melee", 2, 3, 14f, 90f, 12f, 15f, 35f, 2, 3, 6, true),
                    MakeWave("ApocMorgens", "Morgen", 1, 2, 35f, 85f, 15f, 15f, 35f, 1, 1, 2, true),
                    MakeWave("ApocAsksvin", "Asksvin", 1, 2, 22f, 85f, 12f, 15f, 35f, 2, 3, 4, true)
                }
            });
        }

        /// <summary>
        /// The field is declared last, but C# runs a static field initializer before the field is
        /// first read, so the builders above can use it. This is the only biome list that includes
        /// DeepNorth, so among the 29 raids only ambush_charred, ambush_endgame_champions and
        /// apoc_ashlands list that biome. Each use copies the field with new
        /// List&lt;string&gt;(...), so editing one raid's Biomes changes neither this field nor the
        /// other two raids.
        /// </summary>
        private static readonly List<string> AllLandBiomes = new List<string> { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };
    }
}
