using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using LethalLevelLoader;
using LLLEditor.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LLLEditor.Tests
{
    /// <summary>The example host started in a game folder of its own, driven by typed commands.</summary>
    internal sealed class Game
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "LLLEditor.Tests-" + Environment.ProcessId);
        public Host Host;
        /// <summary>What the last start or run printed.</summary>
        public string Output = "";

        /// <summary>A new start of the game; the folder is emptied first unless keepFiles.</summary>
        public static Game Start(bool keepFiles = false)
        {
            if (!keepFiles && Directory.Exists(Folder)) Directory.Delete(Folder, true);
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture; // Language Auto gives English
            var game = new Game();
            game.Output = Capture(() => game.Host = new Host(Folder));
            // A new process starts with these unset (touched only once the host has set the config path).
            foreach (var (type, field) in new[] { (typeof(Model), "cachedConfig"), (typeof(CategoryStore), "data") })
                type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            return game;
        }

        /// <summary>Started, hosting a lobby, with the editor open.</summary>
        public static Game Open()
        {
            Game game = Start();
            game.Run("host", "key F8");
            return game;
        }

        public string Run(params string[] commands) => Output = Capture(() => { foreach (string c in commands) Host.Execute(c); });

        public string[] Lines(params string[] commands) => Run(commands).Split(Environment.NewLine);

        /// <summary>The first group of the pattern's first match in the last output: a control's number.</summary>
        public string Num(string pattern) => Regex.Match(Output, pattern).Groups[1].Value;

        public static string ConfigFile(string name) => Path.Combine(Folder, "BepInEx", "config", name);

        /// <summary>One [section] of a .cfg file, up to the next one.</summary>
        public static string Section(string file, string section)
        {
            string text = File.ReadAllText(ConfigFile(file));
            int start = text.IndexOf("[" + section + "]", StringComparison.Ordinal);
            Assert.True(start >= 0, "no section " + section);
            int end = text.IndexOf("\n[", start + 1, StringComparison.Ordinal);
            return end < 0 ? text.Substring(start) : text.Substring(start, end - start);
        }

        public static ExtendedLevel Level(string name) => PatchedContent.ExtendedLevels.First(l => l.SelectableLevel.PlanetName.EndsWith(name));
        public static ExtendedDungeonFlow Interior(string name) => PatchedContent.ExtendedDungeonFlows.First(d => d.DungeonName == name);

        private static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try { action(); }
            finally { Console.SetOut(old); }
            return writer.ToString();
        }
    }
}
