// Stand-in for the optional settings-menu plug-in (GUID com.ixratra.nivalissettings), its maker's
// own and not to be had: it keeps each registration where the host and the tests can read it.
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using System.Collections.Generic;

namespace NivalisSettings
{
    public static class ModSettings
    {
        public static List<ModRegistration> Registrations { get; } = new List<ModRegistration>();

        public static ModRegistration Register(BasePlugin plugin, object options)
        {
            var registration = new ModRegistration();
            Registrations.Add(registration);
            return registration;
        }
    }

    public class ModRegistration
    {
        public List<KeyValuePair<ConfigEntryBase, string>> Labels { get; } = new List<KeyValuePair<ConfigEntryBase, string>>();
        public List<string> HiddenSections { get; } = new List<string>();
        public int? Order { get; set; }

        public ModRegistration Label(ConfigEntryBase entry, string text)
        {
            Labels.Add(new KeyValuePair<ConfigEntryBase, string>(entry, text));
            return this;
        }

        public ModRegistration HideSection(string section)
        {
            HiddenSections.Add(section);
            return this;
        }
    }
}
