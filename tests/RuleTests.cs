/*
 * Tests that build the editor's model on a freshly started host and check four things: lock
 * reasons and hints, saving to LethalLevelLoader.cfg, category application with rule weights, and
 * the category store and language switch. Each test begins with Game.Start, which empties the game
 * folder and clears the cached config and category data. Later steps read the shared
 * PatchedContent lists and Plugin settings that the host filled. Content added to PatchedContent
 * before Model.Build is what gives the model its extra lock cases.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using DunGen.Graph;
using LethalLevelLoader;
using Xunit;

namespace LLLEditor.Tests
{
    /// <summary>The rules and error paths the jobs rest on, on the host's world.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a bare moon with only a mod, content type, auto-config flag and planet name. This
        /// is enough for Model.Build to decide whether the moon is locked.
        /// </summary>
        private static ExtendedLevel Moon(string planet, ExtendedMod mod, ContentType type, bool autoConfig) => new ExtendedLevel
        {
            ExtendedMod = mod, ContentType = type, GenerateAutomaticConfigurationOptions = autoConfig,
            SelectableLevel = new SelectableLevel { PlanetName = planet },
        };

        [Fact]
        public void Build_LocksWhatCannotBeEdited_AndDescribesTheCandidates()
        {
            Game.Start();
            var other = new ExtendedMod { ModName = "OtherMoons" };
            // A Dawn content type locks the moon as a DawnLib moon, even though nothing else about
            // it is odd.
            PatchedContent.ExtendedLevels.Add(Moon("5 Dawnmoon", other, ContentType.Dawn, false));
            // Auto-config is on, but the moon is added after the host started, so LLL wrote no
            // config section for it and it gets locked.
            PatchedContent.ExtendedLevels.Add(Moon("77 Late", other, ContentType.Custom, true));
            // This copies the name of the StarPack moon "97 Nebula", so both copies must lock. The
            // same goes for the second "Sunken Lab" interior added below.
            PatchedContent.ExtendedLevels.Add(Moon("97 Nebula", other, ContentType.Custom, true));
            PatchedContent.ExtendedDungeonFlows.Add(new ExtendedDungeonFlow
            {
                ExtendedMod = other, ContentType = ContentType.Custom, DungeonName = "Sunken Lab",
                DungeonFlow = new DungeonFlow(), LevelMatchingProperties = new LevelMatchingProperties(),
            });
            // Build has to run after the additions above, or the model would not see the added
            // moons and interior.
            Model m = Model.Build();

            // A null LockReason means the level is editable; "8 Titan" is the one checked.
            string Reason(string moon) => m.Levels.First(l => l.Name == moon).LockReason;
            Assert.Null(Reason("8 Titan"));
            Assert.StartsWith("This moon comes from DawnLib", Reason("5 Dawnmoon"));
            Assert.StartsWith("The author of this moon disabled LLL's automatic config", Reason("13 Shroud"));
            Assert.StartsWith("LLL didn't create a section for this moon", Reason("77 Late"));
            // Assert.All covers every level with this name, so the StarPack original is locked
            // too, not only the added copy.
            Assert.All(m.Levels.Where(l => l.Name == "97 Nebula"),
                l => Assert.StartsWith("There is more than one moon called \"97 Nebula\" (StarPack, OtherMoons)", (string)l.LockReason));
            Assert.StartsWith("This interior has no selection rules", (string)m.Dungeons.First(d => d.Name == "Hollow Vault").LockReason);
            Assert.All(m.Dungeons.Where(d => d.Name == "Sunken Lab"),
                d => Assert.StartsWith("There is more than one interior called \"Sunken Lab\"", (string)d.LockReason));

            // Enemy hints give where they spawn, and scrap hints give the price range. A non-scrap
            // item such as Flashlight is left out of ScrapItems.
            string Hint(string enemy) => m.Enemies.First(e => e.Name == enemy).Hint;
            Assert.Equal("inside", Hint("Bracken"));
            Assert.Equal("outside", Hint("Eyeless dog"));
            Assert.Equal("outside, daytime", Hint("Manticoil"));
            Assert.Equal("$36-56", (string)m.ScrapItems.First(i => i.Name == "Large axle").Hint);
            Assert.DoesNotContain(m.ScrapItems, i => i.Name == "Flashlight");
        }

        [Fact]
        public void SaveAll_SkipsLockedDrafts_SanitizesNames_WritesPriceRanges_AndSavesAtTheEnd()
        {
            Game.Start();
            Model m = Model.Build();
            // Shroud is the first locked level, so marking it dirty should not get it saved.
            LevelData shroud = m.Levels.First(l => !l.Editable), titan = m.Levels.First(l => l.Name == "8 Titan");
            DungeonData lab = m.Dungeons.First(d => d.Name == "Sunken Lab");
            shroud.Dirty = titan.Dirty = lab.Dirty = true;
            // The comma and colon would break the Name:weight list, so they are stripped on save,
            // and "Snare, fl:ea" is written as "Snare flea".
            titan.DInside.Add(new Weighted("Snare, fl:ea", 10));
            lab.DPrices[0].Max = 900;
            ConfigFile cfg = Model.LLLConfig;
            // SaveAll turns batched saving on for itself; this checks that it puts back the false
            // value it found.
            cfg.SaveOnConfigSet = false;

            // Two drafts are saved (Titan and Sunken Lab), and the locked Shroud stays dirty.
            Assert.Equal(2, m.SaveAll());
            Assert.True(shroud.Dirty);
            Assert.False(cfg.SaveOnConfigSet);
            Assert.Contains("Inside Enemies Spawning List = Bracken:20,Hoarding bug:50,Snare flea:10", Game.Section("LethalLevelLoader.cfg", "Vanilla Level:  8 Titan"));
            Assert.Contains("Dynamic Route Price List = 400-900:60", Game.Section("LethalLevelLoader.cfg", "Custom Dungeon:  Sunken Lab"));
            // Saving also pushes the new enemy into the live SelectableLevel, not only into the
            // file.
            Assert.Contains(titan.Level.SelectableLevel.Enemies, e => e.enemyType.enemyName == "Snare flea" && e.rarity == 10);
        }

        [Fact]
        public void ApplyCategories_KeepsWeights_UsesAtLeastOne_ReplaceTurnsOff_AndSkipsLockedOnlyWhenTheyWouldChange()
        {
            Game.Start();
            Model m = Model.Build();
            LevelData moon = m.Levels.First(l => l.Name == "41 Experimentation");
            DungeonData facility = m.Dungeons[0], mansion = m.Dungeons[1], vault = m.Dungeons[3];
            // Weight 0 is raised to at least 1. Facility already has 300 on Experimentation and
            // keeps it, so only Mansion counts as added, with weight 1.
            var add = new Category { weight = 0 };
            add.SetInterior(facility, true);
            add.SetInterior(mansion, true);
            ApplyResult r = m.ApplyCategories(moon, new[] { add }, false);
            Assert.Equal((1, 0, 0), (r.Added, r.Removed, r.Skipped));
            Assert.Equal((300, 1), (facility.ManualWeight(moon), mansion.ManualWeight(moon)));

            var locked = new Category();
            locked.SetInterior(vault, true);
            // Replace turns off Facility and Mansion, which were not picked (Removed 2). Vault is
            // locked, and enabling it would change it, so it is skipped.
            r = m.ApplyCategories(moon, new[] { locked }, true);
            Assert.Equal((0, 2, 1), (r.Added, r.Removed, r.Skipped));
            Assert.Equal(0, facility.ManualWeight(moon));
            // Replacing with an empty category changes nothing now. The locked Vault is already
            // off, so it is not counted as skipped.
            r = m.ApplyCategories(moon, new[] { new Category() }, true);
            Assert.Equal((0, 0, 0), (r.Added, r.Removed, r.Skipped));

            // Zero counts are left out of the summary, except the added count.
            Assert.Equal("+0 enabled", r.ToString());
            r = new ApplyResult { Added = 1, Removed = 2, Skipped = 3 };
            Assert.Equal("+1 enabled, -2 disabled, 3 locked skipped", r.ToString());
            Plugin.LanguageSetting.Value = Language.Portuguese;
            Assert.Equal("+1 ligado(s), -2 desligado(s), 3 bloqueado(s) ignorado(s)", r.ToString());
        }

        [Fact]
        public void ConvertRulesToManual_KeepsTheLargerWeightPerMoon_LeavesOutZeros_AndWritesShortNames()
        {
            Game.Start();
            Model m = Model.Build();
            DungeonData lab = m.Dungeons.First(d => d.Name == "Sunken Lab");
            // Titan's route price gives 60 by rule; Nebula and Shroud are tagged Forest (80).
            lab.SetManualWeight(m.Levels.First(l => l.Name == "8 Titan"), 100);
            // Titan's rule weight of 60 loses to its manual weight of 100, since the larger one
            // wins. Moons at zero are not listed, names lose their number prefix, and tags and
            // price rules are cleared.
            m.ConvertRulesToManual(lab);
            Assert.Equal(new[] { "Titan:100", "Nebula:80", "Shroud:80" }, lab.DPlanets.Select(p => p.Name + ":" + p.Rarity));
            Assert.Empty(lab.DTags);
            Assert.Empty(lab.DPrices);
            Assert.True(lab.Dirty);
        }

        [Fact]
        public void RuleWeights_MatchModAliasTagInclusivePriceAuthorAndWeather_WithoutSumming()
        {
            Game.Start();
            ExtendedLevel nebula = Game.Level("Nebula");
            nebula.AuthorName = "Orion";
            LevelMatchingProperties rules = Game.Interior("Facility").LevelMatchingProperties;
            // The author rule "orion" matches "Orion" and counts as a locked rule; the weather
            // rule counts as an other rule.
            rules.authorNames.Add(new StringWithRarity("orion", 20));
            rules.currentWeather.Add(new StringWithRarity("Rainy", 70));
            Model m = Model.Build();
            LevelData level = m.Levels.First(l => l.Level == nebula);
            DungeonData facility = m.Dungeons.First(d => d.Name == "Facility");
            // "Star Pack" matches the StarPack mod, "FOREST" matches the Forest tag, and the 0-450
            // range includes its end points.
            facility.DMods.Add(new Weighted("Star Pack", 30));
            facility.DTags.Add(new Weighted("FOREST", 50));
            facility.DPrices.Add(new PriceRange { Min = 0, Max = 450, Rarity = 40 });

            // The largest match is used, not the sum: 50 with the tag rule, 40 once the tag is
            // gone, and 30 from the mod alone.
            Assert.Equal(50, facility.ConfigurableRuleWeight(level));
            facility.DTags.Clear();
            Assert.Equal(40, facility.ConfigurableRuleWeight(level));
            facility.DPrices.Clear();
            Assert.Equal(30, facility.ConfigurableRuleWeight(level));

            Assert.Equal(20, facility.LockedRuleWeight(level));
            nebula.SelectableLevel.currentWeather = LevelWeatherType.Rainy;
            Assert.Equal(70, facility.OtherRuleWeight(level));
            // Once a manual weight is set, the effective weight is 90 rather than a value taken
            // from the rules.
            facility.SetManualWeight(level, 90);
            Assert.Equal(90, facility.EffectiveWeight(level));
        }

        [Fact]
        public void CategoryStore_PicksTheLeastUsedColour_MapsAnyIndexIntoThePalette_AndBacksUpAnUnreadableFile()
        {
            Game.Start();
            Category a = CategoryStore.Create("A"), b = CategoryStore.Create("B");
            // Colours go in order of least use. After A's colour 0 is freed, C takes 0 again
            // instead of 2.
            Assert.Equal((0, 1), (a.color, b.color));
            CategoryStore.Delete(a);
            Assert.Equal(0, CategoryStore.Create("C").color);
            // Any index is mapped into the palette: -3 gives entry 3, and 10 gives entry 2.
            Assert.Equal(CategoryStore.Palette[3], CategoryStore.ColorOf(new Category { color = -3 }));
            Assert.Equal(CategoryStore.Palette[2], CategoryStore.ColorOf(new Category { color = 10 }));

            // An unreadable categories file loads as empty on the next start, and its text is kept
            // in a .bak copy.
            File.WriteAllText(CategoryStore.FilePath, "{not json");
            Game.Start(keepFiles: true);
            Assert.Empty(CategoryStore.All);
            Assert.Equal("{not json", File.ReadAllText(CategoryStore.FilePath + ".bak"));
        }

        [Fact]
        public void Language_AutoFollowsTheSystem_AForcedSettingWins_AndANullTxtIsNull()
        {
            Game.Start();
            CultureInfo culture = CultureInfo.CurrentUICulture;
            try
            {
                // With the setting on Auto, a pt-BR system culture turns on Portuguese.
                CultureInfo.CurrentUICulture = new CultureInfo("pt-BR");
                Assert.True(L.Pt);
                // A forced English setting wins over the Portuguese culture.
                Plugin.LanguageSetting.Value = Language.English;
                Assert.Equal("Moons", L.T("Moons", "Luas"));
                CultureInfo.CurrentUICulture = new CultureInfo("en-US");
                Plugin.LanguageSetting.Value = Language.Auto;
                Assert.False(L.Pt);
                // After L.Set(true), Txt converts to its Portuguese text even with en-US and Auto.
                L.Set(true);
                Assert.Equal("Luas", (string)new Txt("Moons", "Luas"));
            }
            finally { CultureInfo.CurrentUICulture = culture; }
            // A null Txt converts to a null string rather than throwing.
            Assert.Null((string)(Txt)null);
        }
    }
}
