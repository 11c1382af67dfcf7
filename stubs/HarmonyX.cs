// Stand-in for the two members of HarmonyX's Harmony class that the plugin calls and Lib.Harmony
// lacks; both hand on to Lib.Harmony, which does the patching.
using System.Reflection;

namespace HarmonyLib;

public static class HarmonyXMembers
{
    extension(Harmony harmony)
    {
        /// <summary>Applies every [HarmonyPatch] class of the assembly under a new Harmony id.</summary>
        public static Harmony CreateAndPatchAll(Assembly assembly)
        {
            Harmony created = new(Guid.NewGuid().ToString());
            created.PatchAll(assembly);
            return created;
        }

        public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
    }
}
