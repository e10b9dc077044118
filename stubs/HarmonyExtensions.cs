// Stand-in for the one member of the Harmony build that the mod loader ships which the served
// Lib.Harmony lacks: UnpatchSelf, handed on to UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
