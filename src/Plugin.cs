/*
 * Binds configuration entries in Map, Maze and Debug sections and publishes them and the logger as
 * static fields that MapOverlay reads. It then registers MapOverlay with the Il2Cpp runtime and
 * attaches it. Binding comes before AddComponent because the overlay reads these fields from its
 * first Update onward.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace InfernoMap
{
    /// <summary>
    /// BepInEx entry point: binds the configuration and attaches the map overlay.
    /// </summary>
    [BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Static so MapOverlay can log without a reference to the plugin instance.
        /// </summary>
        internal static ManualLogSource Logger;

        /// <summary>
        /// All entries except StartVisible and PixelsPerUnit are read on every Update or redraw.
        /// Those two are read once, on the overlay's first Update.
        /// </summary>
        internal static ConfigEntry<bool> StartVisible;
        internal static ConfigEntry<bool> UseXZPlane;
        internal static ConfigEntry<float> BreadcrumbSpacing;
        internal static ConfigEntry<int> MaxBreadcrumbs;
        internal static ConfigEntry<float> PixelsPerUnit;
        internal static ConfigEntry<float> PanelSize;
        internal static ConfigEntry<float> ClearOnJumpDistance;
        internal static ConfigEntry<bool> ClearOnSceneChange;
        internal static ConfigEntry<bool> DebugLog;

        public override void Load()
        {
            Logger = Log;

            StartVisible = Config.Bind("Map", "StartVisible", true, "Show the map when the game starts.");
            UseXZPlane = Config.Bind("Map", "UseXZPlane", true,
                "True: top-down uses world X/Z (Unity default, Y is up). False: uses X/Y.");
            BreadcrumbSpacing = Config.Bind("Map", "BreadcrumbSpacing", 1.0f,
                "World distance between trail points.");
            MaxBreadcrumbs = Config.Bind("Map", "MaxBreadcrumbs", 4000,
                "Oldest trail points are dropped past this count.");
            PixelsPerUnit = Config.Bind("Map", "PixelsPerUnit", 6f,
                "Zoom level in screen pixels per world unit.");
            PanelSize = Config.Bind("Map", "PanelSize", 260f, "Map panel width/height in pixels.");

            // Zero or a negative value disables the jump check, since MapOverlay only tests it
            // when it is above 0.
            ClearOnJumpDistance = Config.Bind("Maze", "ClearOnJumpDistance", 0f,
                "If you move farther than this in one frame (teleport/maze shift), clear the trail. 0 = off.");
            ClearOnSceneChange = Config.Bind("Maze", "ClearOnSceneChange", true,
                "Clear the trail when the active scene changes.");
            DebugLog = Config.Bind("Debug", "DebugLog", true,
                "Write a status line to the BepInEx log every 5 seconds.");

            // Register the MonoBehaviour type in the Il2Cpp runtime before adding it.
            // Skipping this is the classic reason injected scripts never run.
            ClassInjector.RegisterTypeInIl2Cpp<MapOverlay>();

            // The returned instance is not kept; the overlay shares state with the plugin only
            // through the static fields.
            AddComponent<MapOverlay>();
            Log.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded. Hotkeys: F6 toggle, F7 clear trail, =/- zoom.");
        }
    }

    /// <summary>
    /// Constants for the BepInPlugin attribute and the load message; attribute arguments must be
    /// compile-time constants.
    /// </summary>
    internal static class PluginInfo
    {
        public const string Guid = "com.local.infernomap";
        public const string Name = "InfernoMap";
        public const string Version = "0.1.2";
    }
}
