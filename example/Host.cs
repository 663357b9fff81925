/*
 * Stands in for BepInEx and the game around the LLLEditor plug-in in a console session. The
 * constructor clears static state that a previous Host may have left behind (HostLoop, the match,
 * the network singletons and the cursor). It then points Paths.ConfigPath into the given game
 * folder, builds the content with World.Create and marks LethalLevelLoader ready. Only after that
 * does it add the plug-in components, so each plug-in's Awake finds the content and the loader's
 * config already in place. Execute turns one text command into a match change, a key press or a
 * GUI action, runs one HostLoop frame and prints what followed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LLLEditor.Example
{
    /// <summary>
    /// Plays the part of BepInEx, the game and LethalLevelLoader around the plug-in: sets the
    /// config path, registers the world, loads the plug-in, then runs one frame per command.
    /// </summary>
    public class Host
    {
        public const string Help = "Commands: host, join, leave, key NAME, click N|TEXT, type N|NAME TEXT, show, quit";

        public Host(string gameFolder)
        {
            HostLoop.Reset();
            StartOfRound.Instance = null;
            GameNetworkManager.Instance = new GameNetworkManager();
            NetworkManager.Singleton = new NetworkManager();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // This must be set before World.Create, which writes LethalLevelLoader.cfg under this
            // folder. It must also be set before plug-ins load, because the BaseUnityPlugin
            // constructor opens each plug-in's own .cfg here.
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            World.Create();
            LethalLevelLoader.Plugin.IsSetupComplete = true;

            // As BepInEx's chainloader: each BepInPlugin class of the plug-in's assembly is added
            // to the manager object, which calls its Awake.
            var manager = new GameObject("BepInEx_Manager");
            foreach (Type type in Assembly.Load("LLLEditor").GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                // A plug-in class without the attribute is skipped because the BaseUnityPlugin
                // constructor reads the attribute's Name and GUID, so adding that class would
                // throw.
                if (info == null) continue;
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                manager.AddComponent(type);
            }
        }

        /// <summary>Runs one command and its frame; false once the command is quit.</summary>
        public bool Execute(string command)
        {
            // Splitting into at most two parts keeps everything after the first space as rest, so
            // "type 2 hello world" gives verb "type" and rest "2 hello world". An empty line gives
            // verb "", which falls to the help text.
            string[] words = command.Trim().Split(' ', 2);
            string verb = words[0].ToLowerInvariant(), rest = words.Length > 1 ? words[1].Trim() : "";
            switch (verb)
            {
                case "quit":
                    return false;
                case "host":
                case "join":
                    StartOfRound.Instance = new StartOfRound();
                    GameNetworkManager.Instance.localPlayerController = new PlayerControllerB { quickMenuManager = new QuickMenuManager() };
                    NetworkManager.Singleton.IsClient = true;
                    NetworkManager.Singleton.IsHost = verb == "host";
                    // The player controller holds the cursor while playing.
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                    break;
                case "leave":
                    StartOfRound.Instance = null;
                    GameNetworkManager.Instance.localPlayerController = null;
                    NetworkManager.Singleton.IsClient = NetworkManager.Singleton.IsHost = false;
                    break;
                case "key":
                    // Key names parse ignoring case, so "key escape" presses Key.Escape. An
                    // unknown name returns before any frame runs.
                    if (!Enum.TryParse(rest, true, out Key key)) { Console.WriteLine("Unknown key: " + rest); return true; }
                    Keyboard.current.Press(key);
                    break;
                // With no argument, click and type fall through to default, which prints the help
                // and runs no frame.
                case "click" when rest.Length > 0:
                    GUIRecorder.Click(rest);
                    break;
                case "type" when rest.Length > 0:
                    // The first word picks the control and the rest is the text, so "2 hello
                    // world" types "hello world" into control 2.
                    string[] target = rest.Split(' ', 2);
                    GUIRecorder.Type(target[0], target.Length > 1 ? target[1] : "");
                    break;
                case "show":
                    break;
                default:
                    Console.WriteLine(Help);
                    return true;
            }
            // Every accepted command, show included, advances exactly one frame. Quit, unknown
            // keys and the help text return before this point.
            HostLoop.RunFrame();
            // Host and join lock the cursor before their frame, whereas leave frees it only after
            // its frame has run.
            if (verb == "leave")
            {
                // Back in the main menu, which frees the cursor.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            // This is checked after every command, not only click and type, and the message quotes
            // the command's argument.
            if (GUIRecorder.Unmatched) Console.WriteLine($"No enabled control matched \"{rest}\".");
            if (verb == "show") Show();
            return true;
        }

        private static void Show()
        {
            foreach (string line in GUIRecorder.Lines) Console.WriteLine(line);
            // This is null outside a match, because only host and join set it and leave clears it.
            PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
            Console.WriteLine(p == null ? "Player: not in a match"
                : $"Player: look {(p.disableLookInput ? "blocked" : "free")}, move {(p.disableMoveInput ? "blocked" : "free")}, quick menu {(p.quickMenuManager.isMenuOpen ? "open" : "closed")}");
            Console.WriteLine($"Cursor: {Cursor.lockState}, {(Cursor.visible ? "visible" : "hidden")}");
        }
    }
}
