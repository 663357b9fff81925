/*
 * Builds an editable snapshot of LethalLevelLoader content and writes edits back. Build first
 * collects enemies and scrap items, which serve as pick lists and as name-to-mod lookups. It then
 * finds each moon's and each interior's named ConfigEntries in LLL's config by exact section and
 * key, and decides whether the entry must be locked. It also copies the current in-game values
 * into draft fields. The editor changes the drafts and marks them Dirty. SaveAll writes each dirty
 * entry that can be edited into the config, then pushes the same strings into the live
 * SelectableLevel or LevelMatchingProperties.
 */
using BepInEx.Configuration;
using LethalLevelLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LLLEditor
{
    /// <summary>Le e escreve a config do LLL direto nas ConfigEntries nomeadas. Nao usa o LLLMenusAPI.</summary>
    internal class Model
    {
        /// <summary>
        /// Filled only by Build: one entry per moon and one per interior whose game object is
        /// present, in LLL's registration order.
        /// </summary>
        public readonly List<LevelData> Levels = new List<LevelData>();
        public readonly List<DungeonData> Dungeons = new List<DungeonData>();
        /// <summary>
        /// Enemies and ScrapItems hold one candidate per distinct name, sorted by name ignoring
        /// case.
        /// </summary>
        public readonly List<Candidate> Enemies = new List<Candidate>();
        public readonly List<Candidate> ScrapItems = new List<Candidate>();

        /// <summary>
        /// Maps an enemy or item name to its mod name, ignoring case. The first registration of a
        /// name wins, and LoadDraft reads these maps to label each weighted entry.
        /// </summary>
        private readonly Dictionary<string, string> enemyMods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> itemMods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the config file reached by reflection. A failed lookup leaves it null, so the
        /// lookup is tried again on the next access.
        /// </summary>
        private static ConfigFile cachedConfig;
        public static ConfigFile LLLConfig
        {
            get
            {
                if (cachedConfig == null)
                {
                    // Reads the static configFile field of LLL's ConfigLoader type. If the type or
                    // field is absent, the null-conditional chain yields null rather than
                    // throwing.
                    var cl = typeof(PatchedContent).Assembly.GetType("LethalLevelLoader.Tools.ConfigLoader");
                    cachedConfig = cl?.GetField("configFile", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ConfigFile;
                }
                return cachedConfig;
            }
        }

        /// <summary>So libera quando o LLL terminou a setup, a config existe e ha luas registradas.</summary>
        public static bool ContentReady =>
            LethalLevelLoader.Plugin.IsSetupComplete && LLLConfig != null && PatchedContent.ExtendedLevels.Count > 0;

        /// <summary>
        /// Counts moons and interiors together, so one edited moon plus two edited interiors gives
        /// 3.
        /// </summary>
        public int DirtyCount => Levels.Count(l => l.Dirty) + Dungeons.Count(d => d.Dirty);

        // ------------------------------------------------------------------ build

        public static Model Build()
        {
            var m = new Model();
            // Callers must check ContentReady first: Find enumerates cfg.Keys, so a null config
            // fails here.
            var cfg = LLLConfig;

            foreach (ExtendedEnemyType ee in PatchedContent.ExtendedEnemyTypes)
            {
                // Entries without an enemy type or an enemy name are skipped and never appear as
                // candidates.
                if (ee == null || ee.EnemyType == null || string.IsNullOrEmpty(ee.EnemyType.enemyName)) continue;
                string name = ee.EnemyType.enemyName;
                // A second mod registering the same enemy name, in any case, is ignored; the first
                // registration keeps both the candidate and the mod mapping.
                if (m.enemyMods.ContainsKey(name)) continue;
                string mod = SafeModName(ee);
                m.enemyMods[name] = mod;
                var hintEn = new List<string>();
                var hintPt = new List<string>();
                // An enemy flagged as both outside and daytime gets the hint "outside, daytime".
                // One with neither flag gets "inside".
                if (ee.EnemyType.isOutsideEnemy) { hintEn.Add("outside"); hintPt.Add("fora"); }
                if (ee.EnemyType.isDaytimeEnemy) { hintEn.Add("daytime"); hintPt.Add("dia"); }
                if (!ee.EnemyType.isOutsideEnemy && !ee.EnemyType.isDaytimeEnemy) { hintEn.Add("inside"); hintPt.Add("dentro"); }
                m.Enemies.Add(new Candidate { Name = name, Mod = mod, Hint = new Txt(string.Join(", ", hintEn), string.Join(", ", hintPt)) });
            }
            m.Enemies.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            foreach (ExtendedItem ei in PatchedContent.ExtendedItems)
            {
                if (ei == null || ei.Item == null || string.IsNullOrEmpty(ei.Item.itemName)) continue;
                string name = ei.Item.itemName;
                // Every named item goes into itemMods, but only items marked isScrap become
                // candidates in ScrapItems.
                if (m.itemMods.ContainsKey(name)) continue;
                string mod = SafeModName(ei);
                m.itemMods[name] = mod;
                if (ei.Item.isScrap)
                {
                    // faixa de valor mostrada dividida por 2.5
                    string range = $"${ei.Item.minValue / 2.5f:0}-{ei.Item.maxValue / 2.5f:0}";
                    m.ScrapItems.Add(new Candidate { Name = name, Mod = mod, Hint = new Txt(range, range) });
                }
            }
            m.ScrapItems.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            // Secao exata do LLL
            foreach (ExtendedLevel el in PatchedContent.ExtendedLevels)
            {
                if (el == null || el.SelectableLevel == null) continue;
                var ld = new LevelData { Level = el, Mod = SafeModName(el) };
                // The section is a prefix followed by two spaces and the planet name with special
                // characters stripped. It must equal LLL's section text exactly, after Clean, or
                // every Find below returns null.
                string section = (el.ContentType == ContentType.Vanilla ? "Vanilla Level:  " : "Custom Level:  ") + el.SelectableLevel.PlanetName.StripSpecialCharacters().Trim();
                // Find returns null when a key is absent or holds another type. Those nulls decide
                // the lock below.
                ld.Enable = Find<bool>(cfg, section, "Enable Content Configuration");
                ld.RoutePrice = Find<int>(cfg, section, "General Settings - Planet Route Price");
                ld.MinScrap = Find<int>(cfg, section, "Scrap Settings - Minimum Scrap Item Spawns");
                ld.MaxScrap = Find<int>(cfg, section, "Scrap Settings - Maximum Scrap Item Spawns");
                ld.MinValue = Find<int>(cfg, section, "Scrap Settings - Minimum Total Scrap Value");
                ld.MaxValue = Find<int>(cfg, section, "Scrap Settings - Maximum Total Scrap Value");
                ld.Scrap = Find<string>(cfg, section, "Scrap Settings - Scrap Spawning List");
                ld.PowerInside = Find<int>(cfg, section, "Enemy Settings - Maximum Inside Enemy Power Count");
                ld.PowerDay = Find<int>(cfg, section, "Enemy Settings - Maximum Outside, Daytime Enemy Power Count");
                ld.PowerNight = Find<int>(cfg, section, "Enemy Settings - Maximum Outside, Nighttime Enemy Power Count");
                ld.Inside = Find<string>(cfg, section, "Enemy Settings - Inside Enemies Spawning List");
                ld.Day = Find<string>(cfg, section, "Enemy Settings - Outside Daytime Enemies Spawning List");
                ld.Night = Find<string>(cfg, section, "Enemy Settings - Outside Nighttime Enemies Spawning List");
                // The moon's section counts as found only when Enable, Inside, Scrap and
                // RoutePrice were all located. A null reason means the moon can be edited.
                ld.LockReason = LockReasonFor(el, el.GenerateAutomaticConfigurationOptions,
                    ld.Enable != null && ld.Inside != null && ld.Scrap != null && ld.RoutePrice != null, true);
                ld.Section = section;
                // The drafts come from the live SelectableLevel, not from the config strings. They
                // can only be built after the enemy and item maps above, because LoadDraft looks
                // up mod names in them.
                m.LoadDraft(ld);
                m.Levels.Add(ld);
            }

            foreach (ExtendedDungeonFlow ed in PatchedContent.ExtendedDungeonFlows)
            {
                if (ed == null || ed.DungeonFlow == null) continue;
                var dd = new DungeonData { Flow = ed, Mod = SafeModName(ed) };
                // Vanilla interiors add the dungeon flow's asset name in parentheses. Custom
                // interiors use the dungeon name alone.
                string section = ed.ContentType == ContentType.Vanilla
                    ? "Vanilla Dungeon:  " + ed.DungeonName.StripSpecialCharacters().Trim() + " (" + ed.DungeonFlow.name + ")"
                    : "Custom Dungeon:  " + ed.DungeonName.StripSpecialCharacters().Trim();
                dd.Enable = Find<bool>(cfg, section, "Enable Content Configuration");
                dd.ModNames = Find<string>(cfg, section, "Dungeon Injection Settings - Manual Mod Names List");
                dd.LevelNames = Find<string>(cfg, section, "Dungeon Injection Settings - Manual Level Names List");
                dd.LevelTags = Find<string>(cfg, section, "Dungeon Injection Settings - Dynamic Level Tags List");
                dd.RoutePrices = Find<string>(cfg, section, "Dungeon Injection Settings - Dynamic Route Price List");
                // An interior without LevelMatchingProperties is locked before anything else,
                // since SaveDungeon writes straight into that object.
                dd.LockReason = ed.LevelMatchingProperties == null
                    ? new Txt("This interior has no selection rules (LevelMatchingProperties) in LLL.", "Este interior não tem regras de seleção (LevelMatchingProperties) no LLL.")
                    : LockReasonFor(ed, ed.GenerateAutomaticConfigurationOptions,
                        dd.Enable != null && dd.LevelNames != null && dd.ModNames != null && dd.LevelTags != null && dd.RoutePrices != null, false);
                dd.Section = section;
                LoadDraft(dd);
                m.Dungeons.Add(dd);
            }

            // Duas entradas com o mesmo nome dividem a mesma secao do LLL: editar uma mudaria a outra.
            // Trava as duas, pois nao da para saber qual edicao pertence a qual.
            foreach (var g in m.Levels.Where(l => l.LockReason == null).GroupBy(l => l.Section).Where(g => g.Count() > 1))
            {
                string mods = string.Join(", ", g.Select(x => x.Mod));
                foreach (var l in g)
                    l.LockReason = new Txt(
                        $"There is more than one moon called \"{l.Name}\" ({mods}). They share the same section in LLL's config, so editing one would change the other.",
                        $"Existe mais de uma lua chamada \"{l.Name}\" ({mods}). Elas dividem a mesma seção no config do LLL, então editar uma mudaria a outra.");
            }
            foreach (var g in m.Dungeons.Where(d => d.LockReason == null).GroupBy(d => d.Section).Where(g => g.Count() > 1))
            {
                string mods = string.Join(", ", g.Select(x => x.Mod));
                foreach (var d in g)
                    d.LockReason = new Txt(
                        $"There is more than one interior called \"{d.Name}\" ({mods}). They share the same section in LLL's config, so editing one would change the other.",
                        $"Existe mais de um interior chamado \"{d.Name}\" ({mods}). Eles dividem a mesma seção no config do LLL, então editar um mudaria o outro.");
            }
            return m;
        }

        /// <summary>
        /// Checks in order: automatic config turned off, with a separate message for Dawn content,
        /// then missing entries. A null return means no lock. The Txt pairs an English text with a
        /// Portuguese one.
        /// </summary>
        private static Txt LockReasonFor(ExtendedContent content, bool autoConfig, bool entriesFound, bool isMoon)
        {
            string en = isMoon ? "moon" : "interior";
            if (!autoConfig)
            {
                if (content.ContentType == ContentType.Dawn)
                    return new Txt($"This {en} comes from DawnLib, which doesn't use LLL's config. Configure it through DawnLib or the mod's own config.",
                                   isMoon ? "Esta lua vem do DawnLib, que não usa o config do LLL. Configure pelo config do próprio mod/DawnLib."
                                          : "Este interior vem do DawnLib, que não usa o config do LLL. Configure pelo config do próprio mod/DawnLib.");
                return new Txt($"The author of this {en} disabled LLL's automatic config (it probably has its own config).",
                               isMoon ? "O autor desta lua desativou a configuração automática do LLL (provavelmente ela tem um config próprio)."
                                      : "O autor deste interior desativou a configuração automática do LLL (provavelmente ele tem um config próprio).");
            }
            if (!entriesFound)
                return new Txt($"LLL didn't create a section for this {en} in LethalLevelLoader.cfg (it may have been registered after LLL read the config). Restart the game and join a lobby.",
                               isMoon ? "O LLL não criou a seção desta lua no LethalLevelLoader.cfg (ela pode ter sido registrada depois que o LLL leu o config). Reinicie o jogo e entre num lobby."
                                      : "O LLL não criou a seção deste interior no LethalLevelLoader.cfg (ele pode ter sido registrado depois que o LLL leu o config). Reinicie o jogo e entre num lobby.");
            return null;
        }

        /// <summary>
        /// Returns "?" when the content has no ExtendedMod or when reading it throws.
        /// </summary>
        private static string SafeModName(ExtendedContent c)
        {
            try { return c.ExtendedMod != null ? c.ExtendedMod.ModName : "?"; }
            catch { return "?"; }
        }

        /// <summary>
        /// Scans every key in the file on each call, matching the key exactly and the cleaned
        /// section exactly. It returns null when nothing matches or when the entry is not a
        /// ConfigEntry&lt;T&gt;.
        /// </summary>
        private static ConfigEntry<T> Find<T>(ConfigFile cfg, string section, string key)
        {
            foreach (var k in cfg.Keys)
                if (k.Key == key && Clean(k.Section) == section)
                    return cfg[k] as ConfigEntry<T>;
            return null;
        }

        /// <summary>
        /// Removes zero-width spaces (U+200B) and trims the ends, so a section stored with them
        /// still matches the built name.
        /// </summary>
        private static string Clean(string s) => s.Replace("\u200B", "").Trim();

        // ------------------------------------------------------------------ rascunho

        public void LoadDraft(LevelData ld)
        {
            var sel = ld.Level.SelectableLevel;
            // Null spawn entries are dropped. An enemy not in enemyMods gets "?" as its mod.
            ld.DInside = sel.Enemies.Where(e => e?.enemyType != null).Select(e => new Weighted(e.enemyType.enemyName, e.rarity, EnemyMod(e.enemyType.enemyName))).ToList();
            ld.DDay = sel.DaytimeEnemies.Where(e => e?.enemyType != null).Select(e => new Weighted(e.enemyType.enemyName, e.rarity, EnemyMod(e.enemyType.enemyName))).ToList();
            ld.DNight = sel.OutsideEnemies.Where(e => e?.enemyType != null).Select(e => new Weighted(e.enemyType.enemyName, e.rarity, EnemyMod(e.enemyType.enemyName))).ToList();
            ld.DScrap = sel.spawnableScrap.Where(s => s?.spawnableItem != null).Select(s => new Weighted(s.spawnableItem.itemName, s.rarity, ItemMod(s.spawnableItem.itemName))).ToList();
            ld.DRoutePrice = ld.Level.RoutePrice;
            ld.DMinScrap = sel.minScrap;
            ld.DMaxScrap = sel.maxScrap;
            ld.DMinValue = sel.minTotalScrapValue;
            ld.DMaxValue = sel.maxTotalScrapValue;
            ld.DPowerInside = sel.maxEnemyPowerCount;
            ld.DPowerDay = sel.maxDaytimeEnemyPowerCount;
            ld.DPowerNight = sel.maxOutsideEnemyPowerCount;
            ld.Dirty = false;
        }

        public static void LoadDraft(DungeonData dd)
        {
            var m = dd.Flow.LevelMatchingProperties;
            // Without matching properties, all four lists start empty. These weighted names carry
            // an empty mod string.
            dd.DPlanets = m != null ? m.planetNames.Select(s => new Weighted(s.Name, s.Rarity, "")).ToList() : new List<Weighted>();
            dd.DMods = m != null ? m.modNames.Select(s => new Weighted(s.Name, s.Rarity, "")).ToList() : new List<Weighted>();
            dd.DTags = m != null ? m.levelTags.Select(s => new Weighted(s.Name, s.Rarity, "")).ToList() : new List<Weighted>();
            // Price bounds are rounded to integers, so a minimum of 249.6 becomes 250.
            dd.DPrices = m != null ? m.currentRoutePrice.Select(v => new PriceRange { Min = Mathf.RoundToInt(v.Min), Max = Mathf.RoundToInt(v.Max), Rarity = v.Rarity }).ToList() : new List<PriceRange>();
            dd.Dirty = false;
        }

        public string EnemyMod(string name) { return enemyMods.TryGetValue(name, out string m) ? m : "?"; }
        public string ItemMod(string name) { return itemMods.TryGetValue(name, out string m) ? m : "?"; }

        /// <summary>
        /// Lista manual = tudo que o interior consegue spawnar, com peso >= ao das regras ativas,
        /// pra trocar de "Dynamic" pra "Manual" sem mudar quase nada no que spawna.
        /// NAO e igual a tabela pricing x tag: um interior grande pode cair numa lua pequena pela lista manual,
        /// entao o aviso disso continua valendo.
        /// </summary>
        public void ConvertRulesToManual(DungeonData dd)
        {
            // Scores each moon with the larger of the two weights the interior reports for it. The
            // scores are taken before the lists are cleared on the next line, so the current rules
            // still count.
            var scored = Levels.Select(l => (level: l, score: Math.Max(dd.ManualWeight(l), dd.ConfigurableRuleWeight(l)))).ToList();
            dd.DMods.Clear(); dd.DTags.Clear(); dd.DPrices.Clear(); dd.DPlanets.Clear();
            foreach (var it in scored)
            {
                // Moons scoring 0 or less are left out. A moon with manual weight 0 and rule
                // weight 30 becomes a planet entry with weight 30.
                if (it.score <= 0) continue;
                // modo manual so grava o ShortName
                dd.DPlanets.Add(new Weighted(it.level.ShortName, it.score, ""));
            }
            // Marking the interior dirty makes the next SaveAll write the new manual list.
            dd.Dirty = true;
        }

        /// <summary>Liga na lista manual de cada interior editavel as categorias do import. Com replace, desliga os interiores sem categoria.</summary>
        public ApplyResult ApplyCategories(LevelData level, IEnumerable<Category> categories, bool replace)
        {
            // Tallies how many interiors gained the moon, lost it, or would have changed but were
            // locked.
            var res = new ApplyResult();
            var cats = categories.ToList();
            foreach (DungeonData dd in Dungeons)
            {
                // Selects the categories that include this interior, then reads the moon's current
                // manual weight in it.
                List<Category> matching = cats.Where(c => c.HasInterior(dd)).ToList();
                int current = dd.ManualWeight(level);
                if (!dd.Editable)
                {
                    // A locked interior counts as skipped only when it would have been touched: a
                    // matching category, or replace mode with a current weight above 0.
                    if (matching.Count > 0 || (replace && current > 0)) res.Skipped++;
                    continue;
                }
                if (matching.Count > 0)
                {
                    // An existing manual weight is left unchanged; the moon is only added where
                    // its weight is 0.
                    if (current == 0)
                    {
                        // peso minimo 1
                        dd.SetManualWeight(level, Math.Max(1, matching.Max(c => c.weight)));
                        res.Added++;
                    }
                }
                else if (replace && current > 0)
                {
                    dd.SetManualWeight(level, 0);
                    res.Removed++;
                }
            }
            return res;
        }

        // ------------------------------------------------------------------ salvar

        public int SaveAll()
        {
            var cfg = LLLConfig;
            bool prev = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false; // nao grava a cada campo
            int changed = 0;
            try
            {
                foreach (var ld in Levels.Where(l => l.Dirty && l.Editable)) { SaveLevel(ld); changed++; }
                foreach (var dd in Dungeons.Where(d => d.Dirty && d.Editable)) { SaveDungeon(dd); changed++; }
            }
            finally
            {
                cfg.SaveOnConfigSet = prev;
                cfg.Save();
            }
            return changed;
        }

        /// <summary>
        /// Entries with blank names are dropped and the rest become "Name:Rarity" joined by commas.
        /// For example, ("Foo",30), ("",5) and ("a,b",10) give "Foo:30,ab:10".
        /// </summary>
        private static string Join(IEnumerable<Weighted> list) =>
            string.Join(",", list.Where(w => !string.IsNullOrWhiteSpace(w.Name))
                                 .Select(w => Sanitize(w.Name) + ":" + w.Rarity));
        /// <summary>
        /// Commas and colons separate entries and weights in the stored string, so they are removed
        /// from names.
        /// </summary>
        private static string Sanitize(string s) => s.Replace(",", "").Replace(":", "").Trim();

        private static void SaveLevel(LevelData ld)
        {
            // Enable is forced on for every saved moon, whatever its value was before.
            ld.Enable.Value = true;
            ld.RoutePrice.Value = ld.DRoutePrice;
            ld.MinScrap.Value = ld.DMinScrap;
            ld.MaxScrap.Value = ld.DMaxScrap;
            ld.MinValue.Value = ld.DMinValue;
            ld.MaxValue.Value = ld.DMaxValue;
            ld.PowerInside.Value = ld.DPowerInside;
            ld.PowerDay.Value = ld.DPowerDay;
            ld.PowerNight.Value = ld.DPowerNight;
            ld.Inside.Value = Join(ld.DInside);
            ld.Day.Value = Join(ld.DDay);
            ld.Night.Value = Join(ld.DNight);
            ld.Scrap.Value = Join(ld.DScrap);

            // Aplica no SelectableLevel na hora
            var sel = ld.Level.SelectableLevel;
            // Passed to LLL's converters as the bounds for moon spawn weights.
            var rarityRange = new Vector2(0, 100); // faixa do peso
            ld.Level.RoutePrice = ld.DRoutePrice;
            sel.minScrap = ld.DMinScrap;
            sel.maxScrap = ld.DMaxScrap;
            sel.minTotalScrapValue = ld.DMinValue;
            sel.maxTotalScrapValue = ld.DMaxValue;
            sel.maxEnemyPowerCount = ld.DPowerInside;
            sel.maxDaytimeEnemyPowerCount = ld.DPowerDay;
            sel.maxOutsideEnemyPowerCount = ld.DPowerNight;
            sel.Enemies = ConfigHelper.ConvertToSpawnableEnemyWithRarityList(ld.Inside.Value, rarityRange);
            sel.DaytimeEnemies = ConfigHelper.ConvertToSpawnableEnemyWithRarityList(ld.Day.Value, rarityRange);
            sel.OutsideEnemies = ConfigHelper.ConvertToSpawnableEnemyWithRarityList(ld.Night.Value, rarityRange);
            sel.spawnableScrap = ConfigHelper.ConvertToSpawnableItemWithRarityList(ld.Scrap.Value, rarityRange);
            ld.Dirty = false;
        }

        private static void SaveDungeon(DungeonData dd)
        {
            dd.Enable.Value = true;
            dd.LevelNames.Value = Join(dd.DPlanets);
            dd.ModNames.Value = Join(dd.DMods);
            dd.LevelTags.Value = Join(dd.DTags);
            // Each price rule is stored as "Min-Max:Rarity". Two rules give, for example,
            // "0-300:50,301-900:20".
            dd.RoutePrices.Value = string.Join(",", dd.DPrices.Select(p => $"{p.Min}-{p.Max}:{p.Rarity}"));

            var m = dd.Flow.LevelMatchingProperties;
            // Interior weights get a much wider bound than the 0 to 100 used for moon spawn lists.
            var wideRarityRange = new Vector2(0, 999999); // faixa ampla do peso
            m.planetNames = ConfigHelper.ConvertToStringWithRarityList(dd.LevelNames.Value, wideRarityRange);
            m.modNames = ConfigHelper.ConvertToStringWithRarityList(dd.ModNames.Value, wideRarityRange);
            m.levelTags = ConfigHelper.ConvertToStringWithRarityList(dd.LevelTags.Value, wideRarityRange);
            m.currentRoutePrice = ConfigHelper.ConvertToVector2WithRarityList(dd.RoutePrices.Value, wideRarityRange);
            dd.Dirty = false;
        }
    }
}
