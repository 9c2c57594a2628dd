// Stand-in for the one HarmonyX member Controller Chords calls that Lib.Harmony lacks:
// Harmony.UnpatchSelf(), which removes every patch this Harmony instance made.
public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this HarmonyLib.Harmony harmony)
    {
        harmony.UnpatchAll(harmony.Id);
    }
}
