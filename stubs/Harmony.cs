// Stand-in for the one HarmonyX member that Lib.Harmony 2.4.3 lacks; the rest is the real Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
	/// <summary>Removes every patch this instance's id applied.</summary>
	public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
