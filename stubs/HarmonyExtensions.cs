// Stand-in for the part of the mod loader's own Harmony build that the served Lib.Harmony lacks:
// UnpatchSelf, which removes only the patches applied under this instance's ID. It hands on to
// Lib.Harmony's UnpatchAll for that ID.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
