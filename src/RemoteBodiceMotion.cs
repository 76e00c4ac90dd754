/*
 * Feeds the avatar's cosmetic spring events into the bodice's left and right springs. Each Harmony
 * postfix runs after the game's own handler on PlayerCosmetics and passes a fixed pair of impulse
 * values to Impulse. Impulse then finds the BodiceMotion under the avatar's bot root.
 */
using HarmonyLib;
using UnityEngine;

namespace BoobeesSuits;

/// <summary>
/// Feeds remote walking, stance changes, landings and jumps into the bodice's spring motion.
/// </summary>
[HarmonyPatch]
internal static class RemoteBodiceMotion
{
    [HarmonyPatch(typeof(PlayerCosmetics), "CosmeticSpringJump")]
    [HarmonyPostfix]
    static void Jump(PlayerCosmetics __instance) => Impulse(__instance, -1.45f, -1.45f);

    [HarmonyPatch(typeof(PlayerCosmetics), "CosmeticSpringLand")]
    [HarmonyPostfix]
    static void Land(PlayerCosmetics __instance) => Impulse(__instance, -1.85f, -1.85f);

    [HarmonyPatch(typeof(PlayerCosmetics), "CosmeticSpringStandToCrouch")]
    [HarmonyPostfix]
    static void Crouch(PlayerCosmetics __instance) => Impulse(__instance, 0.75f, 0.75f);

    [HarmonyPatch(typeof(PlayerCosmetics), "CosmeticSpringCrouchToStand")]
    [HarmonyPostfix]
    static void Stand(PlayerCosmetics __instance) => Impulse(__instance, -0.75f, -0.75f);

    /// <summary>
    /// Footsteps push harder on the stepping side: a left step gives -0.28 to the left spring and
    /// half that, -0.14, to the right, and RightStep mirrors it.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCosmetics), "CosmeticSpringFootLeftDown")]
    [HarmonyPostfix]
    static void LeftStep(PlayerCosmetics __instance) => Impulse(__instance, -0.28f, -0.14f);

    [HarmonyPatch(typeof(PlayerCosmetics), "CosmeticSpringFootRightDown")]
    [HarmonyPostfix]
    static void RightStep(PlayerCosmetics __instance) => Impulse(__instance, -0.14f, -0.28f);

    private static void Impulse(PlayerCosmetics owner, float left, float right)
    {
        GameObject bot = owner.playerAvatarVisuals?.animBotRoot;
        // If the bot root is missing, or no BodiceMotion sits anywhere beneath it, the event is
        // silently ignored.
        if (bot != null) bot.GetComponentInChildren<BodiceMotion>()?.RemoteImpulse(left, right);
    }
}
