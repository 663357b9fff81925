/*
 * BepInEx entry point that loads after LethalLevelLoader. It binds the toggle key, UI scale and
 * language in its own config and keeps them in static fields. It then builds a hidden GameObject
 * that lives across scenes and hosts the EditorWindow.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LLLEditor
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("imabatby.lethallevelloader")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "Alrora.LLLEditor";
        public const string NAME = "LLLEditor";
        public const string VERSION = "0.2.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<Key> ToggleKey;
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<Language> LanguageSetting;

        private void Awake()
        {
            Log = Logger;
            ToggleKey = Config.Bind("General", "Toggle key", Key.F8,
                "Key that opens/closes the moon editor.");
            UiScale = Config.Bind("General", "UI scale", 1f,
                new ConfigDescription("Size of the editor window (useful on 1440p/4K screens).", new AcceptableValueRange<float>(0.5f, 3f)));
            LanguageSetting = Config.Bind("General", "Language", Language.Auto,
                "Editor language. Auto = Portuguese if the system language is Portuguese, otherwise English. " +
                "Can also be switched with the EN/PT button in the editor.");

            var go = new GameObject(NAME);
            // The object is hidden, not saved and kept across scene loads, so the editor component
            // survives when the scene changes.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<EditorWindow>();
            Log.LogInfo(NAME + " " + VERSION + " loaded. Press " + ToggleKey.Value + " inside a lobby to open the editor.");
        }
    }

    public enum Language { Auto, English, Portuguese }

}
