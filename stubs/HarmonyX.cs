// Stand-in for HarmonyX's Harmony.PatchAll(Type), the one call the loader's Harmony fork adds to
// Lib.Harmony: it patches the [HarmonyPatch] methods of one class.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
