using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LLLEditor
{
    // =====================  Editor  =====================

    internal enum LevelList { Inside, Daytime, Nighttime, Scrap }
}
