// The host's part: BepInEx's chainloader loads the plug-in, then the game runs the player's frames,
// one or more for each line of standard input.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Nivalis;
using Nivalis.Boat;
using NivalisJump;
using NivalisSettings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

internal static class Program
{
    private static void Main(string[] args)
    {
        // Invariant culture makes the F2 and F3 numbers print with a decimal point on any machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        bool settings = args.Contains("--settings");
        var plugins = IL2CPPChainloader.Instance.Plugins;
        // With --settings, an entry under the settings plug-in's GUID goes into the chainloader
        // list before Load runs, and the loop below then prints what Load registered with
        // ModSettings.
        if (settings) plugins["com.ixratra.nivalissettings"] = new PluginInfo();
        var plugin = new Plugin();
        // The plug-in's own entry is added before Load, with Instance pointing at the object being
        // loaded.
        plugins[Plugin.Guid] = new PluginInfo { Instance = plugin };
        plugin.Load();

        if (settings)
        {
            foreach (var registration in ModSettings.Registrations)
            {
                foreach (var label in registration.Labels)
                    Console.WriteLine($"{label.Value}: {label.Key.BoxedValue}");
                Console.WriteLine($"hidden: {string.Join(", ", registration.HiddenSections)}");
                Console.WriteLine($"order: {registration.Order}");
            }
        }

        Keyboard.current = new Keyboard();
        Mouse.current = new Mouse();
        Time.unscaledDeltaTime = 1f / 60f;
        var player = new PlayerCharacterController();
        int frame = 0;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            int count;
            // An optional leading number repeats the line: "10 W Space" runs ten frames holding W
            // and Space, "W" runs one, and "0 W" runs none.
            if (words.Count > 0 && int.TryParse(words[0], out count)) words.RemoveAt(0);
            else count = 1;
            var held = new List<Key>();
            float scroll = 0f;
            bool teleport = false;
            // Boat lasts only for the line that names it, since boardedBoat is cleared first.
            player.boardedBoat = null;
            foreach (string word in words)
            {
                // Words are tried as Wheel, Boat, Teleport, then as a Key name, all ignoring case.
                if (word.Equals("Wheel", StringComparison.OrdinalIgnoreCase)) scroll = 1f;
                else if (word.Equals("Boat", StringComparison.OrdinalIgnoreCase)) player.boardedBoat = new BoatController();
                else if (word.Equals("Teleport", StringComparison.OrdinalIgnoreCase)) teleport = true;
                else if (Enum.TryParse(word, true, out Key key)) held.Add(key);
                else Console.Error.WriteLine($"unknown word '{word}'");
            }

            for (int i = 0; i < count; i++)
            {
                Vector3 p = player.transform.position;
                // A respawn puts the player back on the floor, 5 m along +x.
                if (teleport) player.transform.position = new Vector3(p.x + 5f, 0f, p.z);
                // The same keys go in on every frame of the line, so the stub keyboard reports
                // them as just pressed only on the first of those frames.
                InputSystem.Update(held, scroll);
                player.ManualUpdate(null);
                p = player.transform.position;
                // frame keeps counting across all lines.
                Console.WriteLine($"frame {++frame}: x {p.x:F2} y {p.y:F3} z {p.z:F2} airborne {JumpApi.IsAirborne} speed {JumpApi.AirVelocity.magnitude:F2}");
            }
        }
    }
}
