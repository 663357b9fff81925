/*
 * Builds the fixed content the plug-in starts against. It clears the four PatchedContent lists,
 * then registers three mods, seven enemies, four items, five moons and four interiors. Enemies and
 * items go in first because the ConfigHelper conversions used for moons look names up in
 * PatchedContent and drop any they cannot find. BindConfig then binds LethalLevelLoader.cfg with
 * one section per moon and interior that has automatic config. When a section's saved enable flag
 * is true, its values are parsed back and replace the built-in ones. The file is written once at
 * the end, and then saving on every set is turned back on for the plug-in.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using DunGen.Graph;
using LethalLevelLoader;
using LethalLevelLoader.Tools;
using UnityEngine;

namespace LLLEditor.Example
{
    /// <summary>
    /// What the game and LethalLevelLoader hold when the plug-in starts: a few moons, interiors,
    /// enemies and items in PatchedContent, and LethalLevelLoader.cfg bound for every moon and
    /// interior with automatic config, under the sections and keys the loader uses, with each
    /// enabled section applied to its content.
    /// </summary>
    public static class World
    {
        // The rarity ranges src/Model.cs applies a save with: interiors' weights, and moons' lists.
        private static readonly Vector2 AnyRarity = new Vector2(0, 999999);
        /// <summary>
        /// Moon lists read back from an enabled section are clamped to 0–100, while initial lists
        /// and interior rules use AnyRarity. A saved "Bracken:250" therefore becomes 100 in a
        /// moon's list, but "Titan:250" stays 250 in an interior's planet list.
        /// </summary>
        private static readonly Vector2 MoonRarity = new Vector2(0, 100);

        public static void Create()
        {
            // These lists are static, so clearing them lets Create run again for a new Host
            // without duplicating content.
            PatchedContent.ExtendedLevels.Clear();
            PatchedContent.ExtendedDungeonFlows.Clear();
            PatchedContent.ExtendedEnemyTypes.Clear();
            PatchedContent.ExtendedItems.Clear();

            // Each mod's own name becomes its first alias, so StarPack's aliases are "StarPack"
            // and "Star Pack".
            ExtendedMod vanilla = Mod("Vanilla"), stars = Mod("StarPack", "Star Pack"), deep = Mod("DeepInteriors");
            // The two flags are outside and daytime, in that order. Snare flea is registered but
            // appears in no moon's default lists.
            Enemy(vanilla, "Bracken", false, false); Enemy(vanilla, "Hoarding bug", false, false); Enemy(vanilla, "Snare flea", false, false);
            Enemy(vanilla, "Manticoil", true, true); Enemy(vanilla, "Circuit Bees", true, true);
            Enemy(vanilla, "Eyeless dog", true, false); Enemy(vanilla, "Forest Keeper", true, false);
            Item(vanilla, "Large axle", true, 90, 140); Item(vanilla, "Brass bell", true, 120, 200);
            Item(vanilla, "Gold bar", true, 255, 525); Item(vanilla, "Flashlight", false, 0, 0);

            // The two zero route prices give those moons a free route. The Forest tag on Nebula
            // and Shroud is the tag named in Sunken Lab's tag rule.
            Moon(vanilla, ContentType.Vanilla, "41 Experimentation", 0, "Wasteland", true);
            Moon(vanilla, ContentType.Vanilla, "220 Assurance", 0, "Canyon", true);
            Moon(vanilla, ContentType.Vanilla, "8 Titan", 700, "Snow", true);
            Moon(stars, ContentType.Custom, "97 Nebula", 450, "Forest", true);
            // Its author turned LethalLevelLoader's automatic config off, so it has no section.
            Moon(stars, ContentType.Custom, "13 Shroud", 300, "Forest", false);

            // Rules takes planet names, tags and price ranges in that order. Planet names are
            // written without their leading number, as "Experimentation:300". Sunken Lab's
            // "400-800:60" parses into one range from 400 to 800 with rarity 60.
            Interior(vanilla, ContentType.Vanilla, "Facility", "Level1Flow", Rules("Experimentation:300,Assurance:200,Titan:100", "", ""));
            Interior(vanilla, ContentType.Vanilla, "Mansion", "Level2Flow", Rules("Titan:150", "", ""));
            Interior(deep, ContentType.Custom, "Sunken Lab", "SunkenLabFlow", Rules("", "Forest:80", "400-800:60"));
            // With no rules, this interior's injection keys all default to empty strings in
            // BindConfig.
            Interior(deep, ContentType.Custom, "Hollow Vault", "HollowVaultFlow", null);

            // This must run last, because BindConfig reads every list filled above as well as
            // Paths.ConfigPath.
            ConfigLoader.configFile = BindConfig();
        }

        private static ExtendedMod Mod(string name, params string[] aliases)
        {
            var mod = new ExtendedMod { ModName = name };
            mod.ModNameAliases.Add(name);
            mod.ModNameAliases.AddRange(aliases);
            return mod;
        }

        private static void Enemy(ExtendedMod mod, string name, bool outside, bool daytime) =>
            PatchedContent.ExtendedEnemyTypes.Add(new ExtendedEnemyType { ExtendedMod = mod, EnemyType = new EnemyType { enemyName = name, isOutsideEnemy = outside, isDaytimeEnemy = daytime } });

        private static void Item(ExtendedMod mod, string name, bool scrap, int min, int max) =>
            PatchedContent.ExtendedItems.Add(new ExtendedItem { ExtendedMod = mod, Item = new Item { itemName = name, isScrap = scrap, minValue = min, maxValue = max } });

        private static void Moon(ExtendedMod mod, ContentType type, string planet, int price, string tag, bool autoConfig)
        {
            // Every moon gets the same scrap and enemy numbers. The lists are parsed by
            // ConfigHelper, so "Bracken:20,Hoarding bug:50" yields two entries only because both
            // enemies are already registered.
            var level = new SelectableLevel
            {
                PlanetName = planet, minScrap = 8, maxScrap = 12, minTotalScrapValue = 300, maxTotalScrapValue = 500,
                maxEnemyPowerCount = 4, maxDaytimeEnemyPowerCount = 5, maxOutsideEnemyPowerCount = 6,
                Enemies = ConfigHelper.ConvertToSpawnableEnemyWithRarityList("Bracken:20,Hoarding bug:50", AnyRarity),
                DaytimeEnemies = ConfigHelper.ConvertToSpawnableEnemyWithRarityList("Manticoil:30", AnyRarity),
                OutsideEnemies = ConfigHelper.ConvertToSpawnableEnemyWithRarityList("Eyeless dog:40", AnyRarity),
                spawnableScrap = ConfigHelper.ConvertToSpawnableItemWithRarityList("Large axle:30,Brass bell:20", AnyRarity),
            };
            PatchedContent.ExtendedLevels.Add(new ExtendedLevel
            {
                ExtendedMod = mod, ContentType = type, SelectableLevel = level, RoutePrice = price,
                ContentTags = { new ContentTag { contentTagName = tag } }, GenerateAutomaticConfigurationOptions = autoConfig,
            });
        }

        private static LevelMatchingProperties Rules(string planets, string tags, string prices) => new LevelMatchingProperties
        {
            planetNames = ConfigHelper.ConvertToStringWithRarityList(planets, AnyRarity),
            levelTags = ConfigHelper.ConvertToStringWithRarityList(tags, AnyRarity),
            currentRoutePrice = ConfigHelper.ConvertToVector2WithRarityList(prices, AnyRarity),
        };

        private static void Interior(ExtendedMod mod, ContentType type, string name, string flow, LevelMatchingProperties rules) =>
            PatchedContent.ExtendedDungeonFlows.Add(new ExtendedDungeonFlow
            {
                ExtendedMod = mod, ContentType = type, DungeonName = name, DungeonFlow = new DungeonFlow { name = flow }, LevelMatchingProperties = rules,
            });

        /// <summary>
        /// These produce the same "Name:rarity" text that ConfigHelper parses, so a default written
        /// to the file reads back unchanged. Facility's planet names, for example, give
        /// "Experimentation:300,Assurance:200,Titan:100".
        /// </summary>
        private static string Join(IEnumerable<StringWithRarity> list) => string.Join(",", list.Select(s => s.Name + ":" + s.Rarity));
        private static string Join(IEnumerable<SpawnableEnemyWithRarity> list) => string.Join(",", list.Select(e => e.enemyType.enemyName + ":" + e.rarity));

        private static ConfigFile BindConfig()
        {
            // Saving is off so each Bind does not rewrite the file. The constructor reads any
            // existing file, and its values are held unbound until Bind applies them to the
            // matching key.
            var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, "LethalLevelLoader.cfg"), false) { SaveOnConfigSet = false };
            // Shroud has automatic config turned off, so four moon sections are bound.
            foreach (ExtendedLevel l in PatchedContent.ExtendedLevels.Where(l => l.GenerateAutomaticConfigurationOptions))
            {
                SelectableLevel s = l.SelectableLevel;
                // StripSpecialCharacters keeps digits and spaces, which gives names like "Vanilla
                // Level:  41 Experimentation" and "Custom Level:  97 Nebula", with two spaces
                // after the colon.
                string section = (l.ContentType == ContentType.Vanilla ? "Vanilla Level:  " : "Custom Level:  ") + s.PlanetName.StripSpecialCharacters().Trim();
                // The default is false, so on a first run with no file every moon keeps its
                // built-in values.
                var enable = cfg.Bind(section, "Enable Content Configuration", false, "Use the settings below for this moon.");
                var price = cfg.Bind(section, "General Settings - Planet Route Price", l.RoutePrice, "");
                var minScrap = cfg.Bind(section, "Scrap Settings - Minimum Scrap Item Spawns", s.minScrap, "");
                var maxScrap = cfg.Bind(section, "Scrap Settings - Maximum Scrap Item Spawns", s.maxScrap, "");
                var minValue = cfg.Bind(section, "Scrap Settings - Minimum Total Scrap Value", s.minTotalScrapValue, "");
                var maxValue = cfg.Bind(section, "Scrap Settings - Maximum Total Scrap Value", s.maxTotalScrapValue, "");
                var scrap = cfg.Bind(section, "Scrap Settings - Scrap Spawning List", string.Join(",", s.spawnableScrap.Select(i => i.spawnableItem.itemName + ":" + i.rarity)), "");
                var powerInside = cfg.Bind(section, "Enemy Settings - Maximum Inside Enemy Power Count", s.maxEnemyPowerCount, "");
                var powerDay = cfg.Bind(section, "Enemy Settings - Maximum Outside, Daytime Enemy Power Count", s.maxDaytimeEnemyPowerCount, "");
                var powerNight = cfg.Bind(section, "Enemy Settings - Maximum Outside, Nighttime Enemy Power Count", s.maxOutsideEnemyPowerCount, "");
                var inside = cfg.Bind(section, "Enemy Settings - Inside Enemies Spawning List", Join(s.Enemies), "");
                var day = cfg.Bind(section, "Enemy Settings - Outside Daytime Enemies Spawning List", Join(s.DaytimeEnemies), "");
                var night = cfg.Bind(section, "Enemy Settings - Outside Nighttime Enemies Spawning List", Join(s.OutsideEnemies), "");
                // As the loader does at start: an enabled section's values replace the built-in ones.
                if (!enable.Value) continue;
                l.RoutePrice = price.Value;
                s.minScrap = minScrap.Value; s.maxScrap = maxScrap.Value; s.minTotalScrapValue = minValue.Value; s.maxTotalScrapValue = maxValue.Value;
                s.maxEnemyPowerCount = powerInside.Value; s.maxDaytimeEnemyPowerCount = powerDay.Value; s.maxOutsideEnemyPowerCount = powerNight.Value;
                // Names that match no registered enemy or item are dropped during parsing, and
                // rarities are clamped to 0–100.
                s.Enemies = ConfigHelper.ConvertToSpawnableEnemyWithRarityList(inside.Value, MoonRarity);
                s.DaytimeEnemies = ConfigHelper.ConvertToSpawnableEnemyWithRarityList(day.Value, MoonRarity);
                s.OutsideEnemies = ConfigHelper.ConvertToSpawnableEnemyWithRarityList(night.Value, MoonRarity);
                s.spawnableScrap = ConfigHelper.ConvertToSpawnableItemWithRarityList(scrap.Value, MoonRarity);
            }
            // The interiors never set the flag, so all four keep ExtendedContent's default of true
            // and each gets a section.
            foreach (ExtendedDungeonFlow d in PatchedContent.ExtendedDungeonFlows.Where(d => d.GenerateAutomaticConfigurationOptions))
            {
                // Vanilla sections also name the flow, as "Vanilla Dungeon:  Facility
                // (Level1Flow)", while custom ones give only the name, as "Custom Dungeon:  Sunken
                // Lab".
                string section = d.ContentType == ContentType.Vanilla
                    ? "Vanilla Dungeon:  " + d.DungeonName.StripSpecialCharacters().Trim() + " (" + d.DungeonFlow.name + ")"
                    : "Custom Dungeon:  " + d.DungeonName.StripSpecialCharacters().Trim();
                // Null rules are replaced by an empty set of lists here, so Hollow Vault's four
                // defaults are empty strings.
                LevelMatchingProperties m = d.LevelMatchingProperties ?? new LevelMatchingProperties();
                var enable = cfg.Bind(section, "Enable Content Configuration", false, "Use the settings below for this interior.");
                var mods = cfg.Bind(section, "Dungeon Injection Settings - Manual Mod Names List", Join(m.modNames), "");
                var planets = cfg.Bind(section, "Dungeon Injection Settings - Manual Level Names List", Join(m.planetNames), "");
                var tags = cfg.Bind(section, "Dungeon Injection Settings - Dynamic Level Tags List", Join(m.levelTags), "");
                // Ranges are written as "min-max:rarity", the form ConvertToVector2WithRarityList
                // reads back, for example "400-800:60".
                var prices = cfg.Bind(section, "Dungeon Injection Settings - Dynamic Route Price List", string.Join(",", m.currentRoutePrice.Select(r => r.Min + "-" + r.Max + ":" + r.Rarity)), "");
                if (!enable.Value) continue;
                m.modNames = ConfigHelper.ConvertToStringWithRarityList(mods.Value, AnyRarity);
                m.planetNames = ConfigHelper.ConvertToStringWithRarityList(planets.Value, AnyRarity);
                m.levelTags = ConfigHelper.ConvertToStringWithRarityList(tags.Value, AnyRarity);
                m.currentRoutePrice = ConfigHelper.ConvertToVector2WithRarityList(prices.Value, AnyRarity);
            }
            // This single save writes every bound section, plus any values read from the file
            // whose keys were never bound.
            cfg.Save();
            // From here on, each change to an entry's Value rewrites the file at once.
            cfg.SaveOnConfigSet = true;
            return cfg;
        }
    }
}
