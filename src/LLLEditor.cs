/*
 * Holds bilingual UI text helpers and the editor's per-level and per-dungeon state for
 * LethalLevelLoader content. LevelData and DungeonData each pair a loaded level or dungeon flow
 * with its config entries, draft copies of those values, a Dirty flag and a lock reason that
 * blocks editing. DungeonData works out how strongly a dungeon is weighted for a given LevelData
 * by taking the maximum of its manual planet entries, its mod, tag and route-price rules, and the
 * flow's own author and weather rules.
 */
using BepInEx;
using BepInEx.Configuration;
using LethalLevelLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LLLEditor
{
    /// <summary>Language helper: English default, Portuguese when the system language is Portuguese or forced.</summary>
    internal static class L
    {
        public static bool Pt
        {
            get
            {
                // The null-conditional fallback lets Pt be read before the config entry exists, in
                // which case it behaves as Auto.
                Language setting = Plugin.LanguageSetting?.Value ?? Language.Auto;
                // In Auto, every system language other than Portuguese gives English.
                if (setting == Language.Auto) return Application.systemLanguage == SystemLanguage.Portuguese;
                return setting == Language.Portuguese;
            }
        }
        public static string T(string en, string pt) => Pt ? pt : en;
        /// <summary>
        /// Stores an explicit language rather than Auto, so Pt stops following the system language
        /// after this call.
        /// </summary>
        public static void Set(bool portuguese) => Plugin.LanguageSetting.Value = portuguese ? Language.Portuguese : Language.English;
    }

    /// <summary>A string that resolves to English by default and to Portuguese when Portuguese is active.</summary>
    internal sealed class Txt
    {
        private readonly string en;
        private readonly string pt;
        public Txt(string en, string pt) { this.en = en; this.pt = pt; }
        /// <summary>
        /// The language is resolved on each call, so an existing Txt shows the new language as soon
        /// as the setting changes.
        /// </summary>
        public override string ToString() => L.T(en, pt);
        /// <summary>
        /// A null Txt converts to a null string instead of throwing.
        /// </summary>
        public static implicit operator string(Txt t) => t?.ToString();
    }

    /// <summary>
    /// A name paired with a rarity weight, used for planet, mod, tag, enemy and scrap entries; Mod
    /// is an optional label.
    /// </summary>
    internal class Weighted
    {
        public string Name;
        public int Rarity;
        public string Mod;
        public Weighted(string name, int rarity, string mod = "") { Name = name; Rarity = rarity; Mod = mod; }
    }

    /// <summary>
    /// An inclusive route-price band, Min through Max, that grants Rarity to any level whose price
    /// falls inside it.
    /// </summary>
    internal class PriceRange
    {
        public int Min;
        public int Max;
        public int Rarity;
    }

    internal class Candidate
    {
        public string Name;
        public string Mod;
        public Txt Hint;
    }

    /// <summary>
    /// Ties one ExtendedLevel to its config entries and the editable draft lists and numbers that
    /// are kept alongside them.
    /// </summary>
    internal class LevelData
    {
        public ExtendedLevel Level;
        public Txt LockReason; // null when this level can be edited
        public string Mod;

        public ConfigEntry<bool> Enable;
        public ConfigEntry<int> RoutePrice;
        public ConfigEntry<int> MinScrap;
        public ConfigEntry<int> MaxScrap;
        public ConfigEntry<int> MinValue;
        public ConfigEntry<int> MaxValue;
        public ConfigEntry<int> PowerInside;
        public ConfigEntry<int> PowerDay;
        public ConfigEntry<int> PowerNight;
        public ConfigEntry<string> Scrap;
        public ConfigEntry<string> Inside;
        public ConfigEntry<string> Day;
        public ConfigEntry<string> Night;

        public List<Weighted> DInside;
        public List<Weighted> DDay;
        public List<Weighted> DNight;
        public List<Weighted> DScrap;

        /// <summary>
        /// Draft values kept beside the config entries, one per numeric ConfigEntry above.
        /// </summary>
        public int DRoutePrice, DMinScrap, DMaxScrap, DMinValue, DMaxValue, DPowerInside, DPowerDay, DPowerNight;

        public bool Dirty;

        public string Section;

        public bool Editable => LockReason == null;

        public string Name => Level.SelectableLevel.PlanetName;
        public string Id => Level.UniqueIdentificationName;
        public string ShortName => Level.NumberlessPlanetName;

        /// <summary>
        /// Any LevelList value other than Inside, Daytime or Nighttime falls through to the scrap
        /// list.
        /// </summary>
        public List<Weighted> GetList(LevelList which)
        {
            switch (which)
            {
                case LevelList.Inside: return DInside;
                case LevelList.Daytime: return DDay;
                case LevelList.Nighttime: return DNight;
                default: return DScrap;
            }
        }

        /// <summary>
        /// Compares against both the numberless and the full planet name, so an entry written in
        /// either form matches the level.
        /// </summary>
        public bool Matches(string name) =>
            name.EqualsSanitized(Level.NumberlessPlanetName) ||
            name.EqualsSanitized(Level.SelectableLevel.PlanetName);
    }

    /// <summary>
    /// Ties one ExtendedDungeonFlow to its config entries and draft lists of planet, mod, tag and
    /// price rules.
    /// </summary>
    internal class DungeonData
    {
        public ExtendedDungeonFlow Flow;
        public Txt LockReason; // null when this dungeon can be edited
        public string Mod;
        public ConfigEntry<bool> Enable;
        public ConfigEntry<string> LevelNames;
        public ConfigEntry<string> ModNames;
        public ConfigEntry<string> LevelTags;
        public ConfigEntry<string> RoutePrices;

        public List<Weighted> DPlanets;
        public List<Weighted> DMods;
        public List<Weighted> DTags;
        public List<PriceRange> DPrices;

        public bool Dirty;

        public string Section;

        public bool Editable => LockReason == null;

        public string Name => Flow.DungeonName;
        public string Id => Flow.UniqueIdentificationName;

        /// <summary>
        /// Takes the highest rarity among all matching planet entries, so duplicates resolve to the
        /// largest value; the result is 0 when nothing matches.
        /// </summary>
        public int ManualWeight(LevelData level)
        {
            int weight = 0;
            foreach (Weighted p in DPlanets)
                if (level.Matches(p.Name)) weight = Math.Max(weight, p.Rarity);
            return weight;
        }

        public void SetManualWeight(LevelData level, int weight)
        {
            // Removes every entry that names this level in either form before adding one entry
            // under ShortName. For example, entries at 30 and 50 followed by a call with 20 leave
            // a single entry at 20. A weight of 0 or less only removes entries.
            DPlanets.RemoveAll(p => level.Matches(p.Name));
            if (weight > 0) DPlanets.Add(new Weighted(level.ShortName, weight));
            Dirty = true;
        }

        /// <summary>The best weight the configurable rules — mod, tag, route price — give this level on this dungeon.
        /// Does not read <c>DungeonFlow.LevelMatchingProperties</c>.</summary>
        public int ConfigurableRuleWeight(LevelData level)
        {
            ExtendedLevel ext = level.Level;
            int weight = 0;

            foreach (Weighted m in DMods)
                if (ext.ExtendedMod != null && ext.ExtendedMod.ModNameAliases.Any(a => m.Name.EqualsSanitized(a))) weight = Math.Max(weight, m.Rarity);

            foreach (Weighted t in DTags)
                if (ext.ContentTags.Any(ct => ct != null && t.Name.EqualsSanitized(ct.contentTagName))) weight = Math.Max(weight, t.Rarity);

            foreach (PriceRange r in DPrices)
                if (ext.RoutePrice >= r.Min && ext.RoutePrice <= r.Max) weight = Math.Max(weight, r.Rarity);

            return weight;
        }

        /// <summary>Best weight the locked LevelMatchingProperties rules give this level on this dungeon
        /// (author names, current weather).</summary>
        public int LockedRuleWeight(LevelData level)
        {
            LevelMatchingProperties p = Flow.LevelMatchingProperties;
            // A flow without matching properties contributes nothing.
            if (p == null) return 0;
            ExtendedLevel ext = level.Level;
            int weight = 0;
            foreach (StringWithRarity a in p.authorNames)
                if (a.Name.EqualsSanitized(ext.AuthorName)) weight = Math.Max(weight, a.Rarity);
            // The weather enum's name is compared as text against the rule names.
            string weather = ext.SelectableLevel.currentWeather.ToString();
            foreach (StringWithRarity a in p.currentWeather)
                if (a.Name.EqualsSanitized(weather)) weight = Math.Max(weight, a.Rarity);
            return weight;
        }

        public int OtherRuleWeight(LevelData level) => Math.Max(ConfigurableRuleWeight(level), LockedRuleWeight(level));

        /// <summary>Best weight from the manual entry or any other rule, locked rules included.</summary>
        public int EffectiveWeight(LevelData level) => Math.Max(ManualWeight(level), OtherRuleWeight(level));
    }
}
