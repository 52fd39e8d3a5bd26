/*
 * Binds the plugin's settings to static config entries and applies the Harmony patches declared on
 * JumpPatches. When the settings plugin is loaded, it also labels entries for that menu.
 * GetJumpKey turns the configured key name into an input-system Key and parses again only when the
 * text changes. Load must run first, since it assigns the Logger and JumpKey fields that
 * GetJumpKey reads.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Nivalis;
using NivalisSettings;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NivalisJump;

/// <summary>
///     Nivalis Jump — a CS-style jump key. Jump height, airborne gravity, jump buffering,
///     air control and the landing dip are configurable.
/// </summary>
[BepInPlugin(Guid, "Nivalis Jump", Version)]
[BepInDependency("com.ixratra.nivalissettings", DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    public const string Guid = "com.ixratra.nivalisjump";
    public const string Version = "1.0.1";

    internal static ManualLogSource Logger;
    internal static ConfigEntry<string> JumpKey;
    internal static ConfigEntry<bool> ScrollWheelJump;
    internal static ConfigEntry<float> JumpHeight;
    internal static ConfigEntry<float> Gravity;
    internal static ConfigEntry<float> JumpBuffer;
    internal static ConfigEntry<float> AirControl;
    internal static ConfigEntry<float> LandingDip;
    internal static ConfigEntry<bool> DebugLog;
    internal static ConfigEntry<bool> TraceLog;

    /// <summary>
    /// Parse cache for GetJumpKey. The name starts null, so the first lookup of any non-null name
    /// parses it.
    /// </summary>
    private static Key _cachedKey = Key.Space;
    private static string _cachedKeyName;

    public override void Load()
    {
        Logger = Log;

        JumpKey = Config.Bind("Jump", "Key", "Space", "Jump key, a UnityEngine.InputSystem.Key name (Space, F, LeftAlt, ...).");
        ScrollWheelJump = Config.Bind("Jump", "ScrollWheel", false, "Also jump on mouse wheel scroll, CS-style (bind jump to mwheel).");
        // AcceptableValueRange bounds limit the numeric entries. The key name has no such check
        // and is validated in GetJumpKey instead.
        JumpHeight = Config.Bind("Jump", "Height", 1f, new ConfigDescription("Jump apex height in meters.", new AcceptableValueRange<float>(0.1f, 5f)));
        Gravity = Config.Bind("Jump", "Gravity", 20f, new ConfigDescription("Gravity while airborne, m/s^2.", new AcceptableValueRange<float>(1f, 60f)));
        JumpBuffer = Config.Bind("Jump", "BufferTime", 0.1f, new ConfigDescription("A jump pressed this many seconds before landing still triggers on touchdown.", new AcceptableValueRange<float>(0f, 0.5f)));
        AirControl = Config.Bind("Jump", "AirControl", 6f, new ConfigDescription("How fast you can steer in the air, m/s^2. Momentum is kept when no key is held.", new AcceptableValueRange<float>(0f, 30f)));
        LandingDip = Config.Bind("Jump", "LandingDip", 0.08f, new ConfigDescription("How deep (m) the view sinks and springs back on landing, so the fall doesn't stop dead. 0 = off.", new AcceptableValueRange<float>(0f, 0.3f)));
        DebugLog = Config.Bind("Debug", "Log", false, "Log jump/land/reset events.");
        TraceLog = Config.Bind("Debug", "Trace", false, "Log every airborne frame (very verbose).");
        // PatchAll with a type applies only the patches declared on that class.
        new Harmony(Guid).PatchAll(typeof(JumpPatches));
        TryRegisterSettings();
        Log.LogInfo($"Nivalis Jump {Version} loaded");
    }

    private void TryRegisterSettings()
    {
        // This check keeps the soft dependency optional: without the settings plugin,
        // RegisterSettings is never called.
        if (IL2CPPChainloader.Instance.Plugins.ContainsKey("com.ixratra.nivalissettings")) RegisterSettings();
    }

    /// <summary>
    /// NoInlining keeps the ModSettings calls in their own method, so those types are resolved only
    /// when it runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RegisterSettings()
    {
        // Four entries get display labels, and the Debug section is hidden from the menu.
        ModSettings.Register(this, null)
            .Label(JumpKey, "Jump Key")
            .Label(ScrollWheelJump, "Jump On Mouse Wheel")
            .Label(JumpHeight, "Jump Height")
            .Label(JumpBuffer, "Jump Buffer")
            .HideSection("Debug")
            .Order = 0;
    }

    internal static Key GetJumpKey()
    {
        string name = JumpKey.Value;
        // Parsing ignores case, so "leftalt" yields Key.LeftAlt. The name is stored before
        // parsing, so an unknown value like "Foo" warns once, and later calls return Space until
        // the text changes.
        if (name != _cachedKeyName)
        {
            _cachedKeyName = name;
            if (!System.Enum.TryParse(name, true, out _cachedKey))
            {
                Logger.LogWarning($"Unknown jump key '{name}', using Space");
                _cachedKey = Key.Space;
            }
        }

        return _cachedKey;
    }
}
