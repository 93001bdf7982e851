/*
 * Stand-in for the Harmony build that the BepInEx mod loader ships: it adds the one call that the
 * plug-in makes and Lib.Harmony lacks, handing on to Lib.Harmony.
 */
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        extension(Harmony)
        {
            /// <summary>Creates a Harmony instance with the given id and applies every patch class in assembly.</summary>
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                var harmony = new Harmony(harmonyInstanceId);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }
    }
}
