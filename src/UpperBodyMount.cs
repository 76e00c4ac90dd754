using HarmonyLib;
using UnityEngine;

namespace BoobeesSuits;

/// <summary>
/// Moves instantiated cosmetics that carry this component onto the player's head/torso cosmetic parent.
/// </summary>
[HarmonyPatch(typeof(PlayerCosmetics), "InstantiateCosmetic")]
internal sealed class UpperBodyMount : MonoBehaviour
{
    [HarmonyPostfix]
    static void FollowUpperBody(PlayerCosmetics __instance, GameObject __result)
    {
        // Cosmetics without this component stay where InstantiateCosmetic put them.
        if (__result == null || !__result.TryGetComponent(out UpperBodyMount _)) return;
        PlayerCosmetics.CosmeticParent upper = __instance.cosmeticParents.Find(
            p => p.cosmeticType == SemiFunc.CosmeticType.Head_Torso);
        // Local offsets are kept. With no Head_Torso parent, nothing moves.
        if (upper?.parent != null) __result.transform.SetParent(upper.parent, false);
    }
}
