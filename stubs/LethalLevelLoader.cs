// Stand-in for LethalLevelLoader (LethalLevelLoader.dll): the content classes the host registers,
// the PatchedContent lists, the setup flag, the loader's config file, and ConfigHelper, which
// really parses the saved "Name:rarity" and "min-max:rarity" strings into live lists.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DunGen.Graph;
using UnityEngine;

namespace LethalLevelLoader
{
    public enum ContentType { Vanilla, Custom, Dawn }

    public static class Plugin
    {
        public static bool IsSetupComplete { get; set; }
    }

    public class ExtendedMod : ScriptableObject
    {
        public string ModName = "";
        public List<string> ModNameAliases = new List<string>();
    }

    public class ContentTag : ScriptableObject
    {
        public string contentTagName = "";
    }

    public abstract class ExtendedContent : ScriptableObject
    {
        public ExtendedMod ExtendedMod;
        public ContentType ContentType;
        public bool GenerateAutomaticConfigurationOptions = true;
    }

    public class ExtendedLevel : ExtendedContent
    {
        public SelectableLevel SelectableLevel;
        public List<ContentTag> ContentTags = new List<ContentTag>();
        public string AuthorName = "";
        public int RoutePrice { get; set; }
        /// <summary>The planet name without its leading number: "41 Experimentation" gives "Experimentation".</summary>
        public string NumberlessPlanetName => new string(SelectableLevel.PlanetName.SkipWhile(c => char.IsDigit(c) || c == ' ').ToArray());
        public string UniqueIdentificationName => (ExtendedMod?.ModName ?? "") + "." + NumberlessPlanetName;
    }

    public class ExtendedDungeonFlow : ExtendedContent
    {
        public DungeonFlow DungeonFlow;
        public string DungeonName = "";
        public LevelMatchingProperties LevelMatchingProperties;
        public string UniqueIdentificationName => (ExtendedMod?.ModName ?? "") + "." + DungeonName;
    }

    public class ExtendedEnemyType : ExtendedContent { public EnemyType EnemyType; }
    public class ExtendedItem : ExtendedContent { public Item Item; }

    public class StringWithRarity
    {
        public string Name;
        public int Rarity;
        public StringWithRarity(string name, int rarity) { Name = name; Rarity = rarity; }
    }

    public class Vector2WithRarity
    {
        public float Min, Max;
        public int Rarity;
        public Vector2WithRarity(float min, float max, int rarity) { Min = min; Max = max; Rarity = rarity; }
    }

    public class LevelMatchingProperties : ScriptableObject
    {
        public List<StringWithRarity> modNames = new List<StringWithRarity>();
        public List<StringWithRarity> authorNames = new List<StringWithRarity>();
        public List<StringWithRarity> levelTags = new List<StringWithRarity>();
        public List<Vector2WithRarity> currentRoutePrice = new List<Vector2WithRarity>();
        public List<StringWithRarity> currentWeather = new List<StringWithRarity>();
        public List<StringWithRarity> planetNames = new List<StringWithRarity>();
    }

    public static class PatchedContent
    {
        /// <summary>
        /// LethalLevelLoader fills these lists itself as it registers vanilla and custom content.
        /// In this stub they hold only what the host adds.
        /// </summary>
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
        public static List<ExtendedDungeonFlow> ExtendedDungeonFlows { get; } = new List<ExtendedDungeonFlow>();
        public static List<ExtendedEnemyType> ExtendedEnemyTypes { get; } = new List<ExtendedEnemyType>();
        public static List<ExtendedItem> ExtendedItems { get; } = new List<ExtendedItem>();
    }

    public static class ConfigHelper
    {
        /// <summary>"Name:rarity,..." with each name looked up among the registered enemies; unknown names are dropped.</summary>
        public static List<SpawnableEnemyWithRarity> ConvertToSpawnableEnemyWithRarityList(string value, Vector2 clampRarity) =>
            Pairs(value, clampRarity)
                .Select(p => (enemy: PatchedContent.ExtendedEnemyTypes.Select(e => e.EnemyType).FirstOrDefault(e => e != null && e.enemyName.EqualsSanitized(p.name)), p.rarity))
                .Where(p => p.enemy != null)
                .Select(p => new SpawnableEnemyWithRarity { enemyType = p.enemy, rarity = p.rarity }).ToList();

        /// <summary>"Name:rarity,..." with each name looked up among the registered items; unknown names are dropped.</summary>
        public static List<SpawnableItemWithRarity> ConvertToSpawnableItemWithRarityList(string value, Vector2 clampRarity) =>
            Pairs(value, clampRarity)
                .Select(p => (item: PatchedContent.ExtendedItems.Select(i => i.Item).FirstOrDefault(i => i != null && i.itemName.EqualsSanitized(p.name)), p.rarity))
                .Where(p => p.item != null)
                .Select(p => new SpawnableItemWithRarity { spawnableItem = p.item, rarity = p.rarity }).ToList();

        public static List<StringWithRarity> ConvertToStringWithRarityList(string value, Vector2 clampRarity) =>
            Pairs(value, clampRarity).Select(p => new StringWithRarity(p.name, p.rarity)).ToList();

        /// <summary>"min-max:rarity,..."; entries whose range does not parse are dropped.</summary>
        public static List<Vector2WithRarity> ConvertToVector2WithRarityList(string value, Vector2 clampRarity)
        {
            var list = new List<Vector2WithRarity>();
            foreach (var (name, rarity) in Pairs(value, clampRarity))
            {
                string[] range = name.Split('-');
                if (range.Length == 2 && float.TryParse(range[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float min)
                    && float.TryParse(range[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float max))
                    list.Add(new Vector2WithRarity(min, max, rarity));
            }
            return list;
        }

        // Splits "key:rarity,..." and clamps each rarity to clampRarity (x = min, y = max).
        private static IEnumerable<(string name, int rarity)> Pairs(string value, Vector2 clampRarity)
        {
            foreach (string entry in (value ?? "").Split(','))
            {
                string[] parts = entry.Split(':');
                if (parts.Length == 2 && parts[0].Trim().Length > 0 && int.TryParse(parts[1].Trim(), out int rarity))
                    yield return (parts[0].Trim(), (int)Mathf.Clamp(rarity, clampRarity.x, clampRarity.y));
            }
        }
    }

    public static class Extensions
    {
        /// <summary>Keeps letters, digits and white space.</summary>
        public static string StripSpecialCharacters(this string input) =>
            new string((input ?? "").Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray());

        /// <summary>Equal once both are stripped of special characters and white space, ignoring case.</summary>
        public static bool EqualsSanitized(this string a, string b) =>
            string.Equals(Sanitize(a), Sanitize(b), StringComparison.OrdinalIgnoreCase);

        private static string Sanitize(string s) => new string(s.StripSpecialCharacters().Where(c => !char.IsWhiteSpace(c)).ToArray());
    }
}

namespace LethalLevelLoader.Tools
{
    public static class ConfigLoader
    {
        /// <summary>LethalLevelLoader.cfg, set once the loader has bound its settings.</summary>
        public static ConfigFile configFile;
    }
}
