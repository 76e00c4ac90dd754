// Stand-in for REPOLib's registration modules, not REPOLib itself: it records network prefabs and
// cosmetics, and hands the cosmetics to the game's MetaManager when that starts.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules;

public static class NetworkPrefabs
{
	private static readonly Dictionary<string, GameObject> prefabs = new();

	/// <summary>Null when the id is taken.</summary>
	public static GameObject RegisterNetworkPrefab(string prefabId, GameObject prefab)
	{
		if (prefab == null || prefabs.ContainsKey(prefabId)) return null;
		prefabs[prefabId] = prefab;
		return prefab;
	}
}

public static class Cosmetics
{
	internal static readonly List<CosmeticAsset> registered = new();

	/// <summary>Null for a null asset or one already registered.</summary>
	public static CosmeticAsset RegisterCosmetic(CosmeticAsset cosmeticAsset)
	{
		if (cosmeticAsset == null || registered.Contains(cosmeticAsset)) return null;
		registered.Add(cosmeticAsset);
		return cosmeticAsset;
	}
}
