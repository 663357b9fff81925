/*
 * Keeps user-defined categories of moon and interior ids in one static list, loaded lazily from a
 * JSON file in the BepInEx config folder and rewritten whole by Save. All loads the file on first
 * access, so callers always get a list, never null. Create and Delete save at once, but SetMoon,
 * SetInterior and field edits do not, so callers must call Save after them. Colours are stored as
 * palette indexes and turned into rich-text chip strings on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace LLLEditor
{
    // A category is a named bucket of moons + interiors.
    [Serializable]
    internal class Category
    {
        public string name = "";
        public int weight = 100;
        public int color;             // palette index, so the chip stays stable
        public List<string> moons = new();
        public List<string> interiors = new();
        public bool HasMoon(LevelData l) => moons.Contains(l.Id);
        public bool HasInterior(DungeonData d) => interiors.Contains(d.Id);
        /// <summary>
        /// Removing first and then adding means an id listed once stays listed once when switched
        /// on, moved to the end of the list.
        /// </summary>
        public void SetMoon(LevelData l, bool on) { moons.Remove(l.Id); if (on) moons.Add(l.Id); }
        public void SetInterior(DungeonData d, bool on) { interiors.Remove(d.Id); if (on) interiors.Add(d.Id); }
    }

    [Serializable]
    internal class CategoryFile { public List<Category> categories = new(); }  // serialized to CategoryStore.FilePath

    internal static class CategoryStore
    {
        public static readonly string FilePath = Path.Combine(Paths.ConfigPath, "LLLEditor.categories.json");

        // Curated chip palette: pastels/saturated, readable on both light and
        // dark transparent chip backgrounds. Only referenced by its index, so it
        // can be re-tuned in one place.
        public static readonly string[] Palette = {
            "#ff8a3d", "#4fb3ff", "#7bd88f", "#e06cdb",
            "#ffd166", "#ef5b5b", "#5ee0d0", "#b39ddb",
        };

        private static CategoryFile data;
        public static List<Category> All
        {
            get { if (data == null) Load(); return data.categories; }
        }

        /// <summary>
        /// Abs and modulo map any stored index into the palette, so 10 gives index 2 and -3 gives
        /// index 3.
        /// </summary>
        public static string ColorOf(Category c) => Palette[Mathf.Abs(c.color) % Palette.Length];
        public static string Chip(Category c) => $"<color={ColorOf(c)}>■</color> {c.name}";

        private static void Load()
        {
            // Starting from an empty file means a missing file, or JSON that parses to null,
            // leaves an empty category list.
            data = new();
            try
            {
                if (File.Exists(FilePath))
                    data = JsonUtility.FromJson<CategoryFile>(File.ReadAllText(FilePath)) ?? new CategoryFile();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not read {FilePath} (a copy was saved as .bak): {e.Message}");
                // The unreadable file is copied aside before a later Save replaces it, and any
                // error from the copy is ignored.
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch { }
                data = new();
            }
        }

        public static void Save()
        {
            // If nothing was loaded yet, an empty category list is written.
            try { File.WriteAllText(FilePath, JsonUtility.ToJson(data ?? new CategoryFile(), true)); }
            catch (Exception e) { Plugin.Log.LogError($"Could not save {FilePath}: {e.Message}"); }
        }

        // Create a new category, picking the least-used palette colour so each
        // gets a distinct chip colour.
        public static Category Create(string name)
        {
            name = (name ?? "").Trim();
            // Names are compared ignoring case, so "Moons" is rejected when "moons" exists.
            if (name.Length == 0 || All.Any(c => c.name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return null;                              // empty or duplicate name
            // OrderBy is stable, so ties go to the lowest index: if colours 0 and 1 are used once
            // each and the rest unused, 2 is picked.
            int pick = Enumerable.Range(0, Palette.Length)
                .OrderBy(i => All.Count(c => c.color == i)).First();
            var c = new Category { name = name, color = pick };
            All.Add(c);
            Save();
            return c;
        }

        public static void Delete(Category c) { All.Remove(c); Save(); }
        public static IEnumerable<Category> Of(LevelData l) => All.Where(c => c.HasMoon(l));
        public static IEnumerable<Category> Of(DungeonData d) => All.Where(c => c.HasInterior(d));
    }

    // Counts from one Add/Remove pass.
    internal struct ApplyResult
    {
        public int Added;
        public int Removed;
        public int Skipped;   // locked, so left as is
        public override string ToString()
        {
            // The enabled count always appears, even when zero; the other parts appear only when
            // positive.
            var parts = new List<string> { L.T($"+{Added} enabled", $"+{Added} ligado(s)") };
            if (Removed > 0) parts.Add(L.T($"-{Removed} disabled", $"-{Removed} desligado(s)"));
            if (Skipped > 0) parts.Add(L.T($"{Skipped} locked skipped", $"{Skipped} bloqueado(s) ignorado(s)"));
            return string.Join(", ", parts);
        }
    }
}
