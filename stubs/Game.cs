// Stand-in for the game's own types (R.E.P.O.), not the game: the members the plug-in calls, and a
// player built like the game's avatar for the host to spawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SemiFunc
{
	public enum CosmeticType { HEAD, HAT, HAT_BOTTOM, BODY_TOP, BODY_BOT, MAIN, LEFT_ARM, RIGHT_ARM, LEFT_LEG, RIGHT_LEG, HIPS, Head_Torso }

	public enum Rarity { COMMON, MEGA_COMMON }

	public static PlayerAvatar PlayerAvatarLocal() => PlayerAvatar.instance;
}

public sealed class PlayerAvatar : MonoBehaviour
{
	/// <summary>The local player.</summary>
	public static PlayerAvatar instance;

	private static readonly string[] panels = { "mesh_body_top_sphere", "mesh_body_top_flat", "mesh_head_bot_sphere", "mesh_head_bot_flat", "mesh_body_bot" };

	// The height of each cosmetic parent, in CosmeticType order.
	private static readonly float[] heights = { 1.5f, 1.6f, 1.3f, 1.1f, 0.8f, 1.1f, 1.1f, 1.1f, 0.3f, 0.3f, 0.7f, 1.2f };

	/// <summary>
	/// A player: PlayerAvatar, under it the visuals with PlayerAvatarVisuals and PlayerCosmetics, and
	/// under those animBotRoot holding the body panels and one cosmetic parent per type.
	/// </summary>
	public static PlayerAvatarVisuals Spawn(string name, bool local)
	{
		GameObject player = new(name);
		PlayerAvatar avatar = player.AddComponent<PlayerAvatar>();
		if (local) instance = avatar;
		GameObject visualsObject = Child(player, "Visuals");
		PlayerAvatarVisuals visuals = visualsObject.AddComponent<PlayerAvatarVisuals>();
		visuals.playerAvatar = avatar;
		visuals.animBotRoot = Child(visualsObject, "ANIM BOT");
		visuals.playerCosmetics = visualsObject.AddComponent<PlayerCosmetics>();
		visuals.playerCosmetics.playerAvatarVisuals = visuals;
		foreach (string panel in panels) Child(visuals.animBotRoot, panel).AddComponent<MeshRenderer>();
		foreach (SemiFunc.CosmeticType type in Enum.GetValues(typeof(SemiFunc.CosmeticType)))
		{
			Transform parent = Child(visuals.animBotRoot, type.ToString()).transform;
			parent.localPosition = new Vector3(0f, heights[(int)type], 0f);
			visuals.playerCosmetics.cosmeticParents.Add(new PlayerCosmetics.CosmeticParent { cosmeticType = type, parent = parent });
		}
		return visuals;
	}

	private static GameObject Child(GameObject parent, string name)
	{
		GameObject child = new(name);
		child.transform.SetParent(parent.transform, worldPositionStays: false);
		return child;
	}
}

public sealed class PlayerAvatarVisuals : MonoBehaviour
{
	public enum Pose { Stand, Crouch, Crawl, Slide }

	public PlayerAvatar playerAvatar;

	public GameObject animBotRoot;

	public PlayerCosmetics playerCosmetics;

	public Pose currentPose;
}

/// <summary>The game's spring events and InstantiateCosmetic are not inlined, so Harmony can patch them.</summary>
public sealed class PlayerCosmetics : MonoBehaviour
{
	public sealed class CosmeticParent
	{
		public SemiFunc.CosmeticType cosmeticType;

		public Transform parent;
	}

	public PlayerAvatarVisuals playerAvatarVisuals;

	public List<CosmeticParent> cosmeticParents = new();

	/// <summary>Instantiates the cosmetic's prefab under the parent of its type.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public GameObject InstantiateCosmetic(CosmeticAsset cosmeticAsset) =>
		Instantiate(cosmeticAsset.prefab, cosmeticParents.Find(p => p.cosmeticType == cosmeticAsset.type)?.parent);

	// The game's own cosmetic springs are not rebuilt, so the events themselves do nothing here.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void CosmeticSpringJump() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void CosmeticSpringLand() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void CosmeticSpringStandToCrouch() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void CosmeticSpringCrouchToStand() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void CosmeticSpringFootLeftDown() { }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void CosmeticSpringFootRightDown() { }
}

public sealed class MetaManager : MonoBehaviour
{
	public static MetaManager instance;

	public List<CosmeticAsset> cosmeticAssets = new();

	private List<int> cosmeticUnlocks = new();

	// REPOLib hands its registered cosmetics to the game's list when the MetaManager starts.
	private void Awake()
	{
		instance = this;
		cosmeticAssets.AddRange(REPOLib.Modules.Cosmetics.registered);
	}
}

public class CosmeticAsset : ScriptableObject
{
	public enum Status { Normal, Damaged }

	public string assetName;

	public SemiFunc.CosmeticType type;

	public Status status;

	public SemiFunc.Rarity rarity;

	public List<CosmeticCustomCondition.Type> customTypeList;

	public bool tintable;

	public GameObject prefab;

	// Written by the plug-in through reflection.
#pragma warning disable CS0169
	[SerializeField]
	private Sprite icon;
#pragma warning restore CS0169
}

public static class CosmeticCustomCondition
{
	public enum Type { None }
}

public sealed class Cosmetic : MonoBehaviour
{
	public SemiFunc.CosmeticType type;

	public List<Transform> meshParents;
}

public sealed class CosmeticPlayerCrown : MonoBehaviour
{
	public Transform targetMain;
}
