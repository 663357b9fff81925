/*
 * Tests the editor end to end through the Game host, one test per job. Each test starts or reopens
 * a game, feeds it scripted host commands (key, click, type, show), and checks the recorded GUI
 * text, the config files on disk, or the loader objects. Control names that embed instance ids are
 * built from Game.Level and Game.Interior. Tests that pass keepFiles: true start a second game
 * over the same files to prove that changes persist.
 */
using System.IO;
using System.Linq;
using LethalLevelLoader;
using Xunit;

namespace LLLEditor.Tests
{
    /// <summary>One test a job, each driven through the example host as a user would.</summary>
    public class JobTests
    {
        /// <summary>
        /// Control names such as dw_, wl_, pw_ and g_ carry the moon's instance id, so the tests
        /// read it from the loaded level instead of hard-coding it.
        /// </summary>
        private static int Id(string moon) => Game.Level(moon).GetInstanceID();

        [Fact]
        public void Load_BindsTheSettingsCreatesTheEditorAndLogs()
        {
            Game g = Game.Start();
            Assert.Contains("LLLEditor 0.2.0 loaded. Press F8 inside a lobby to open the editor.", g.Output);
            string cfg = Game.Section("Alrora.LLLEditor.cfg", "General");
            Assert.Contains("Toggle key = F8", cfg);
            Assert.Contains("UI scale = 1", cfg);
            Assert.Contains("Language = Auto", cfg);
            // F8 before hosting or joining must only print the refusal, checked here right after
            // the default settings were written.
            Assert.Contains("only opens inside a match", g.Run("key F8", "show"));
        }

        [Fact]
        public void ToggleKey_OpensInAMatch_BlocksThePlayer_AndEveryWayCloses()
        {
            Game g = Game.Start();
            string s = g.Run("key F8", "show");
            Assert.Contains("The Moon Editor only opens inside a match (host or join a lobby).", s);
            Assert.DoesNotContain("MOON EDITOR", s);

            s = g.Run("host", "key F8", "show");
            Assert.Contains("MOON EDITOR", s);
            Assert.Contains("Player: look blocked, move blocked, quick menu open", s);
            Assert.Contains("Cursor: None, visible", s);
            Assert.DoesNotContain("You are not the host", s);

            s = g.Run("key F8", "show");
            Assert.DoesNotContain("MOON EDITOR", s);
            Assert.Contains("Player: look free, move free, quick menu closed", s);
            Assert.Contains("Cursor: Locked, hidden", s);

            // Escape with the add-enemy popup open closes only the popup; the editor window must
            // stay until a second Escape.
            s = g.Run("key F8", "click Inside enemies", "click + Add enemy", "key Escape", "show");
            Assert.Contains("MOON EDITOR", s);
            Assert.DoesNotContain("modal window", s);
            Assert.DoesNotContain("MOON EDITOR", g.Run("key Escape", "show"));

            g.Run("key F8", "show");
            // Num pulls the control number of the close button out of the last output, and a
            // numeric click target hits exactly that control.
            Assert.DoesNotContain("MOON EDITOR", g.Run($"click {g.Num(@"(\d+)\[X\]")}", "show"));
            Assert.DoesNotContain("MOON EDITOR", g.Run("key F8", "leave", "show"));
            // Joining rather than hosting still opens the editor, but with the not-the-host
            // notice.
            Assert.Contains("You are not the host", g.Run("join", "key F8", "show"));
        }

        [Fact]
        public void MoonList_ShowsModPriceAndLocks_SearchesHidesLockedAndSelects()
        {
            Game g = Game.Open();
            string[] lines = g.Lines("show");
            Assert.Contains("4 of 5 editable", lines);
            // The leading 12 and 14 are recorder control numbers, so these exact lines also pin
            // the order in which the list is drawn.
            Assert.Contains("12[8 Titan  Vanilla  •  $700]", lines);
            Assert.Contains("14[13 Shroud  StarPack  •  $300  •  LOCKED]", lines);

            string s = g.Run("type moonSearch starpack", "show");
            Assert.Contains("97 Nebula", s);
            Assert.DoesNotContain("Titan", s);

            // Typing with no text clears the search, so Titan returns before the locked Shroud is
            // filtered out by the toggle.
            s = g.Run("type moonSearch", "click Hide locked", "show");
            Assert.Contains("Titan", s);
            Assert.DoesNotContain("Shroud", s);
            Assert.Contains("8 Titan  Vanilla", g.Lines("click Titan", "show"));
        }

        [Fact]
        public void InteriorsTab_WeighsSharesLocksWarnsAndConvertsRules()
        {
            Game g = Game.Open();
            int mansion = Game.Interior("Mansion").GetInstanceID();
            g.Run("click Nebula", "show");
            string s = g.Run($"click {g.Num(@"(\d+)\[ \] \| Facility")}", $"type dw_{mansion}_{Id("Nebula")} 300", "show");
            Assert.Contains("[x] | Facility  Vanilla", s);
            // Shares are weight over the total including the automatic 80: 100 + 300 + 80 = 480,
            // giving 100/480 = 20.8%, 300/480 = 62.5% and 80/480 = 16.7% for the row that shows 0.
            Assert.Contains("\"100\" | 20.8%", s);
            Assert.Contains("\"300\" | 62.5%", s);
            Assert.Contains("\"0\" | 16.7%", s);
            Assert.Contains("(!) Also appears with weight 80 due to an automatic rule (tag, route price or mod name).", s);
            Assert.Contains("This interior has no selection rules (LevelMatchingProperties) in LLL.", s);

            s = g.Run("click Convert rules to per-moon weights", "show");
            Assert.DoesNotContain("(!)", s);
            // After conversion the automatic 80 becomes the row's own weight, so the warning goes
            // and the shares do not move.
            Assert.Contains("\"80\" | 16.7%", s);
        }

        [Fact]
        public void EnemyList_AddsSeveralFromTheSearchablePopup_ChangesRarityRemovesAndSetsMaxPower()
        {
            Game g = Game.Open();
            int id = Id("Experimentation");
            string s = g.Run("click Outside (night)", "click + Add enemy", "show");
            Assert.Contains("[Forest Keeper   Vanilla  •  outside]", s);
            Assert.DoesNotContain("[Eyeless dog", s);
            // The search ignores case: KEEPER still matches Forest Keeper and drops Manticoil.
            Assert.DoesNotContain("[Manticoil", g.Run("type popupSearch KEEPER", "show"));

            s = g.Run("click Forest Keeper", "type popupSearch", "click Manticoil", "key Escape",
                $"type wl_Nighttime_{id}_0 60", $"type pw_Nighttime_{id} 9", "show");
            // The leading digits are the slider's control number, and the angle brackets hold its
            // value: 60 as typed into row 0, and 25 as the Manticoil default.
            Assert.Matches(@"Eyeless dog  Vanilla \| \d+<60>", s);
            Assert.Matches(@"Manticoil  Vanilla \| \d+<25>", s);
            Assert.Contains($"(pw_Nighttime_{id})\"9\"", s);

            // Removes the row through the X button on Forest Keeper's line; Save (1) then counts
            // one changed moon.
            s = g.Run($"click {g.Num(@"Forest Keeper  Vanilla.*\| (\d+)\[X\]")}", "show");
            Assert.DoesNotContain("Forest Keeper  Vanilla |", s);
            Assert.Contains("[Save (1)]", s);
        }

        [Fact]
        public void ScrapList_OffersOnlyScrap_WithItsValueHint()
        {
            Game g = Game.Open();
            string s = g.Run("click Scrap", "click + Add item", "show");
            Assert.Contains("[Gold bar   Vanilla  •  $102-210]", s);
            Assert.DoesNotContain("Flashlight", s);
            Assert.DoesNotContain("[Large axle", s);
            // Gold bar is added with a default rarity of 20.
            Assert.Matches(@"Gold bar  Vanilla \| \d+<20>", g.Run("click Gold bar", "key Escape", "show"));
        }

        [Fact]
        public void GeneralTab_EditsPriceScrapAndPowerCaps_AndWarnsWhenMinIsAboveMax()
        {
            Game g = Game.Open();
            int id = Id("Experimentation");
            string s = g.Run("click General", $"type g_pn_{id} 99999", $"type g_rp_{id} 120", $"type g_maxs_{id} 5", "show");
            // The five-digit entry must come back as 9999.
            Assert.Contains($"(g_pn_{id})\"9999\"", s);
            Assert.Contains($"(g_rp_{id})\"120\"", s);
            // A maximum of 5 below the stored minimum must raise the warning rather than being
            // rejected.
            Assert.Contains("(!) The minimum is greater than the maximum.", s);
            Assert.Contains("[Save (1)]", s);
        }

        [Fact]
        public void Save_WritesDirtyMoonsAndInteriorsIntoTheLoaderConfig_AndAppliesThem()
        {
            Game g = Game.Open();
            int id = Id("Experimentation"), mansion = Game.Interior("Mansion").GetInstanceID();
            string s = g.Run($"type dw_{mansion}_{id} 40", "click Inside enemies", "click + Add enemy", "click Snare flea", "key Escape",
                "click General", $"type g_rp_{id} 120", $"type g_pd_{id} 2", "click Save", "show");
            // One moon and one interior were edited, hence two changes.
            Assert.Contains("2 change(s) saved to LethalLevelLoader.cfg and applied.", s);

            string moon = Game.Section("LethalLevelLoader.cfg", "Vanilla Level:  41 Experimentation");
            Assert.Contains("Enable Content Configuration = true", moon);
            Assert.Contains("General Settings - Planet Route Price = 120", moon);
            Assert.Contains("Enemy Settings - Maximum Outside, Daytime Enemy Power Count = 2", moon);
            Assert.Contains("Enemy Settings - Inside Enemies Spawning List = Bracken:20,Hoarding bug:50,Snare flea:25", moon);
            Assert.Contains("Dungeon Injection Settings - Manual Level Names List = Titan:150,Experimentation:40",
                Game.Section("LethalLevelLoader.cfg", "Vanilla Dungeon:  Mansion (Level2Flow)"));
            // A moon nobody touched must be written with its content configuration switched off.
            Assert.Contains("Enable Content Configuration = false", Game.Section("LethalLevelLoader.cfg", "Vanilla Level:  220 Assurance"));

            ExtendedLevel level = Game.Level("Experimentation");
            Assert.Equal(120, level.RoutePrice);
            Assert.Equal(2, level.SelectableLevel.maxDaytimeEnemyPowerCount);
            Assert.Equal(new[] { "Bracken", "Hoarding bug", "Snare flea" }, level.SelectableLevel.Enemies.Select(e => e.enemyType.enemyName));
            Assert.Contains(Game.Interior("Mansion").LevelMatchingProperties.planetNames, p => p.Name == "Experimentation" && p.Rarity == 40);

            // The next start shows what was saved.
            g = Game.Start(keepFiles: true);
            id = Id("Experimentation"); mansion = Game.Interior("Mansion").GetInstanceID();
            s = g.Run("host", "key F8", "show");
            Assert.Contains("[41 Experimentation  Vanilla  •  $120]", s);
            Assert.Contains($"(dw_{mansion}_{id})\"40\"", s);
            Assert.Contains("Snare flea  Vanilla", g.Run("click Inside enemies", "show"));
        }

        [Fact]
        public void Discard_AsksYesOrNo_AndUndoThisMoon_RestoreTheDrafts()
        {
            Game g = Game.Open();
            int id = Id("Experimentation");
            string s = g.Run("click General", $"type g_rp_{id} 120", "click Discard", "show");
            // The confirm dialog is modal. In the next frame only its controls take input, so the
            // click on No cannot reach the main window.
            Assert.Contains("Discard everything? | 3[Yes] | 4[No]", s);
            Assert.Contains("[Save (1)]", g.Run("click No", "show"));

            s = g.Run("click Discard", "click Yes", "show");
            Assert.Contains("Changes discarded.", s);
            Assert.Contains($"(g_rp_{id})\"0\"", s);
            Assert.Contains("[Saved] (disabled)", s);

            s = g.Run($"type g_rp_{id} 77", "click Undo this moon", "show");
            Assert.Contains("Changes to 41 Experimentation undone.", s);
            Assert.Contains($"(g_rp_{id})\"0\"", s);
            Assert.Contains("[Saved] (disabled)", s);
        }

        [Fact]
        public void CategoriesScreen_CreatesRenamesWeighsTicksAndDeletes_InAFileReadOnTheNextStart()
        {
            Game g = Game.Open();
            Assert.Contains("Type a name for the category.", g.Run("click Categories", "click Create", "show"));
            // The second name differs only in case and must still be refused as a duplicate.
            string s = g.Run("type newCategory Industrial", "click Create", "type newCategory industrial", "click Create", "show");
            Assert.Contains("A category with that name already exists.", s);

            // The name field has no control name (it shows as "()"), so it is typed into by
            // number. The file is read right after, with no Save, so these edits must already be
            // written.
            g.Run($"type {g.Num(@"Name \| (\d+)\(\)")} Heavy", "type catw_0 250", "click 41 Experimentation", "click Mansion");
            string file = Game.ConfigFile("LLLEditor.categories.json"), json = File.ReadAllText(file);
            Assert.Contains("\"name\": \"Heavy\"", json);
            Assert.Contains("\"weight\": 250", json);
            Assert.Contains(Game.Level("Experimentation").UniqueIdentificationName, json);
            Assert.Contains(Game.Interior("Mansion").UniqueIdentificationName, json);

            g = Game.Start(keepFiles: true);
            s = g.Run("host", "key F8", "click Categories", "click Heavy", "show");
            Assert.Contains("Moons (1)", s);
            Assert.Contains("Interiors (1)", s);
            Assert.Contains("(catw_0)\"250\"", s);

            s = g.Run("click Delete", "click Yes", "show");
            Assert.Contains("Category \"Heavy\" deleted", s);
            // Deleting the open category mid-pass must leave every layout Begin matched by an End;
            // otherwise the recorder prints GUI Error.
            Assert.DoesNotContain("GUI Error", s);
            Assert.Contains("No categories yet.", s);
            Assert.DoesNotContain("Heavy", File.ReadAllText(file));
        }

        [Fact]
        public void ApplyCategories_FromTheMoonBarAndTheCategoryScreen_Summarises()
        {
            Game g = Game.Open();
            Category heavy = CategoryStore.Create("Heavy");
            heavy.weight = 250;
            heavy.moons.AddRange(new[] { "Experimentation", "Nebula" }.Select(m => Game.Level(m).UniqueIdentificationName));
            heavy.interiors.AddRange(new[] { "Mansion", "Sunken Lab", "Hollow Vault" }.Select(d => Game.Interior(d).UniqueIdentificationName));

            Assert.Contains("Categories: | ■ Heavy | ", g.Run("show"));
            string s = g.Run("click Add interiors", "show");
            // Of Heavy's three interiors, two get enabled on Experimentation and one is locked,
            // which the summary reports as skipped.
            Assert.Contains("41 Experimentation: +2 enabled, 1 locked skipped. Click Save to keep the changes.", s);
            Assert.Contains("\"300\" | 37.5%", s);

            s = g.Run("click Categories", "click Heavy", "click Replace interiors", "show");
            Assert.Contains("Heavy on 2 moon(s): +2 enabled, -1 disabled, 2 locked skipped. Click Save to keep the changes.", s);

            g.Run("click Moons", "click Titan", "click Edit categories", "click Heavy");
            // Ticking Heavy from Titan's category editor must add Titan to the stored category at
            // once.
            Assert.Contains(Game.Level("Titan").UniqueIdentificationName, File.ReadAllText(Game.ConfigFile("LLLEditor.categories.json")));
        }

        [Fact]
        public void LanguageButtons_SwitchEveryText_AndTheChoicePersists()
        {
            Game g = Game.Open();
            string s = g.Run("click PT", "show");
            Assert.Contains("EDITOR DE LUAS", s);
            Assert.Contains("4 de 5 editáveis", s);
            // Choosing PT also writes the language into the editor's config, which the restart
            // below reads.
            Assert.Contains("Language = Portuguese", Game.Section("Alrora.LLLEditor.cfg", "General"));

            g = Game.Start(keepFiles: true);
            Assert.Contains("EDITOR DE LUAS", g.Run("host", "key F8", "show"));
            Assert.Contains("MOON EDITOR", g.Run("click EN", "show"));
        }

        [Fact]
        public void UiScale_ScalesTheWindow_ClampedToThree()
        {
            Game.Start();
            string path = Game.ConfigFile("Alrora.LLLEditor.cfg");
            File.WriteAllText(path, File.ReadAllText(path).Replace("UI scale = 1", "UI scale = 2"));
            // 920x500 equals the 1920x1080 stub screen divided by 2, less 40 on each side. At
            // scale 3 the same rule gives 600x320.
            Assert.Contains("== window 920x500 at 20,20, scale 2 ==", Game.Start(keepFiles: true).Run("host", "key F8", "show"));

            File.WriteAllText(path, File.ReadAllText(path).Replace("UI scale = 2", "UI scale = 9"));
            Assert.Contains("== window 600x320 at 20,20, scale 3 ==", Game.Start(keepFiles: true).Run("host", "key F8", "show"));
            // A scale of 9 is clamped to 3, and the clamped value is written back to the config
            // file.
            Assert.Contains("UI scale = 3", File.ReadAllText(path));
        }
    }
}
