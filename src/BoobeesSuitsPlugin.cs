/*
 * Registers three cosmetic outfits and unlocks them. Awake checks that the reflected icon field
 * and the Standard shader are usable, then builds template objects for each piece under a hidden
 * holder and hands each to AddPiece. AddPiece wires up components, registers the network prefab
 * and the cosmetic, and records each success in outfit. The Start coroutine then waits for the
 * meta manager to list every recorded asset and adds their indices to its private unlock list.
 * OnDestroy removes the Harmony patches applied in Awake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;

namespace BoobeesSuits;

[BepInPlugin("BooBees.BoobeesSuits", "Boobees Suits", "0.5.1")]
[BepInDependency("REPOLib", "4.5.1")]
public sealed class BoobeesSuitsPlugin : BaseUnityPlugin
{
	private readonly List<CosmeticAsset> outfit = new List<CosmeticAsset>();

	private Harmony patches;

	private void Awake()
	{
		System.Reflection.FieldInfo iconField = typeof(CosmeticAsset).GetField("icon", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		Shader shader = Shader.Find("Standard");
		// On failure nothing is registered, so outfit stays empty and Start exits at once.
		if (iconField?.FieldType != typeof(Sprite) || shader == null || !shader.isSupported)
		{
			Logger.LogError("Boobees Suits needs the R.E.P.O. 0.5.3 cosmetic icon and Standard shader.");
			return;
		}
		// The templates sit under an inactive holder that survives scene loads, so their
		// components stay dormant while they serve as prefab sources.
		GameObject inventory = new GameObject("Boobees Suits Templates");
		inventory.SetActive(false);
		UnityEngine.Object.DontDestroyOnLoad(inventory);
		SuitModels models = new SuitModels(shader);
		patches = new Harmony("BooBees.BoobeesSuits");
		// Applies only the Harmony patches declared on these two types.
		patches.CreateClassProcessor(typeof(UpperBodyMount)).Patch();
		patches.CreateClassProcessor(typeof(RemoteBodiceMotion)).Patch();
		AddPiece("Antennae", SemiFunc.CosmeticType.HEAD, inventory.transform, delegate(Transform parent)
		{
			models.Add(parent, "Antennae");
		}, iconField);
		AddPiece("Hood", SemiFunc.CosmeticType.HAT, inventory.transform, delegate(Transform parent)
		{
			models.Add(parent, "Hood");
		}, iconField);
		AddPiece("Hood Lower", SemiFunc.CosmeticType.HAT_BOTTOM, inventory.transform, delegate(Transform parent)
		{
			// The last argument overrides the icon resource name, so this piece loads
			// BoobeesSuits.HoodLower.png instead of a name built from "Hood Lower".
			models.Add(parent, "Hood Lower");
		}, iconField, "HoodLower");
		AddPiece("Bodice", SemiFunc.CosmeticType.BODY_TOP, inventory.transform, delegate(Transform parent)
		{
			models.Add(parent, "Bodice");
		}, iconField);
		AddPiece("Wings", SemiFunc.CosmeticType.MAIN, inventory.transform, delegate(Transform parent)
		{
			models.Add(parent, "Wings");
		}, iconField, null, mountOnUpperBody: true);
		AddPiece("Left Sleeve", SemiFunc.CosmeticType.LEFT_ARM, inventory.transform, delegate(Transform parent)
		{
			models.Add(parent, "Left Sleeve");
		}, iconField, "SleeveLeft");
		AddPiece("Right Sleeve", SemiFunc.CosmeticType.RIGHT_ARM, inventory.transform, delegate(Transform parent)
		{
			models.Add(parent, "Right Sleeve");
		}, iconField, "Sleeve");
		AddPiece("Mantle", SemiFunc.CosmeticType.BODY_BOT, inventory.transform, delegate(Transform parent)
		{
			models.Add(parent, "Hem");
		}, iconField);
		AddPiece("Left Sock", SemiFunc.CosmeticType.LEFT_LEG, inventory.transform, delegate(Transform parent)
		{
			models.Add(parent, "Left Sock");
		}, iconField, "SockLeft");
		AddPiece("Right Sock", SemiFunc.CosmeticType.RIGHT_LEG, inventory.transform, delegate(Transform parent)
		{
			models.Add(parent, "Right Sock");
		}, iconField, "Sock");
		// The number is the exact piece count the mesh pack must hold; CostumeModels throws if it
		// differs.
		CostumeModels sneakers = new CostumeModels(shader, "Sneaker", 8);
		AddSneakerPiece("Antennae", "antennae", SemiFunc.CosmeticType.HEAD);
		AddSneakerPiece("Sweater", "sweater", SemiFunc.CosmeticType.BODY_TOP);
		AddSneakerPiece("Abdomen", "abdomen", SemiFunc.CosmeticType.BODY_BOT);
		AddSneakerPiece("Wings", "wings", SemiFunc.CosmeticType.MAIN, mountOnUpperBody: true);
		AddSneakerPiece("Left Sleeve", "sleeve-left", SemiFunc.CosmeticType.LEFT_ARM);
		AddSneakerPiece("Right Sleeve", "sleeve-right", SemiFunc.CosmeticType.RIGHT_ARM);
		AddSneakerPiece("Left Sneaker", "shoe-left", SemiFunc.CosmeticType.LEFT_LEG);
		AddSneakerPiece("Right Sneaker", "shoe-right", SemiFunc.CosmeticType.RIGHT_LEG);
		CostumeModels winter = new CostumeModels(shader, "Winter", 9);
		AddWinterPiece("Hat and Lights", "hat", SemiFunc.CosmeticType.HEAD);
		// The scarf mounts on the upper body and opts out of hiding a body panel.
		AddWinterPiece("Scarf", "scarf", SemiFunc.CosmeticType.HAT_BOTTOM, mountOnUpperBody: true, coversPanel: false);
		AddWinterPiece("Sweater", "sweater", SemiFunc.CosmeticType.BODY_TOP);
		AddWinterPiece("Left Sleeve", "sleeve-left", SemiFunc.CosmeticType.LEFT_ARM);
		AddWinterPiece("Right Sleeve", "sleeve-right", SemiFunc.CosmeticType.RIGHT_ARM);
		AddWinterPiece("Abdomen", "abdomen", SemiFunc.CosmeticType.BODY_BOT);
		AddWinterPiece("Wings", "wings", SemiFunc.CosmeticType.MAIN, mountOnUpperBody: true);
		AddWinterPiece("Left Boot", "boot-left", SemiFunc.CosmeticType.LEFT_LEG);
		AddWinterPiece("Right Boot", "boot-right", SemiFunc.CosmeticType.RIGHT_LEG);
		// The helpers prefix the icon key with the set. For example, key "shoe-left" loads the
		// Sneaker-shoe-left icon and names the piece "Sneaker Bee Left Sneaker".
		void AddSneakerPiece(string piece, string key, SemiFunc.CosmeticType slot, bool mountOnUpperBody = false)
		{
			AddPiece(piece, slot, inventory.transform, delegate(Transform parent)
			{
				sneakers.Add(parent, key);
			}, iconField, "Sneaker-" + key, mountOnUpperBody, "Sneaker Bee");
		}
		void AddWinterPiece(string piece, string key, SemiFunc.CosmeticType slot, bool mountOnUpperBody = false, bool coversPanel = true)
		{
			AddPiece(piece, slot, inventory.transform, delegate(Transform parent)
			{
				winter.Add(parent, key);
			}, iconField, "Winter-" + key, mountOnUpperBody, "New Year Bee", coversPanel);
		}
	}

	private IEnumerator Start()
	{
		if (outfit.Count == 0)
		{
			yield break;
		}
		// The unlock list is private, so it is reached by reflection; if the field is missing or
		// has another type, only a warning is logged.
		System.Reflection.FieldInfo unlocksField = typeof(MetaManager).GetField("cosmeticUnlocks", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		if (unlocksField?.FieldType != typeof(List<int>))
		{
			Logger.LogWarning("Could not find the cosmetic unlock list. The outfit is available through normal rewards.");
			yield break;
		}
		MetaManager meta;
		// Polls once per frame until the manager exists and lists every registered asset, because
		// unlock indices only mean something after that. It keeps waiting as long as any asset is
		// absent.
		while (true)
		{
			meta = MetaManager.instance;
			if (meta != null && outfit.TrueForAll(meta.cosmeticAssets.Contains))
			{
				break;
			}
			yield return null;
		}
		if (!(unlocksField.GetValue(meta) is List<int> unlocks))
		{
			yield break;
		}
		int newlyUnlocked = 0;
		// Unlock entries are indices into cosmeticAssets. Entries already present are skipped, so
		// no duplicates are added, and newlyUnlocked counts only the additions.
		foreach (CosmeticAsset asset in outfit)
		{
			int index = meta.cosmeticAssets.IndexOf(asset);
			if (!unlocks.Contains(index))
			{
				unlocks.Add(index);
				newlyUnlocked++;
			}
		}
		Logger.LogInfo($"Boobees Suits available in Customize ({outfit.Count} pieces, {newlyUnlocked} newly unlocked).");
	}

	private void OnDestroy()
	{
		patches?.UnpatchSelf();
	}

	private void AddPiece(string piece, SemiFunc.CosmeticType slot, Transform inventory, Action<Transform> build, System.Reflection.FieldInfo iconField, string iconKey = null, bool mountOnUpperBody = false, string setName = "Boo-Bee", bool coversPanel = true)
	{
		// For example, "Boo-Bee" and "Hood" give the display name "Boo-Bee Hood" and the internal
		// name "BoobeesSuits_Boo-Bee Hood", which is also the prefab path suffix.
		string name = setName + " " + piece;
		string internalName = "BoobeesSuits_" + name;
		GameObject template = new GameObject(internalName);
		template.transform.SetParent(inventory, worldPositionStays: false);
		Cosmetic cosmetic = template.AddComponent<Cosmetic>();
		cosmetic.type = slot;
		cosmetic.meshParents = new List<Transform>();
		// BODY_BOT and HAT_BOTTOM pieces not mounted on the upper body get a second, inactive
		// "Flat Geometry" copy built by the same delegate; every other piece gets one. The Mantle
		// gets two, and the mounted Winter Scarf gets one.
		int geometryCount = (mountOnUpperBody || (slot != SemiFunc.CosmeticType.BODY_BOT && slot != SemiFunc.CosmeticType.HAT_BOTTOM)) ? 1 : 2;
		for (int i = 0; i < geometryCount; i++)
		{
			Transform geometry = new GameObject((i == 0) ? "Geometry" : "Flat Geometry").transform;
			geometry.SetParent(template.transform, worldPositionStays: false);
			build(geometry);
			geometry.gameObject.SetActive(i == 0);
			// Pieces mounted on the upper body are left out of meshParents.
			if (!mountOnUpperBody)
			{
				cosmetic.meshParents.Add(geometry);
			}
		}
		if (mountOnUpperBody)
		{
			template.AddComponent<UpperBodyMount>();
		}
		// FabricCoverage hides the matching built-in body panels while the piece is worn.
		if (coversPanel && (slot == SemiFunc.CosmeticType.BODY_BOT || slot == SemiFunc.CosmeticType.BODY_TOP || slot == SemiFunc.CosmeticType.HAT_BOTTOM))
		{
			template.AddComponent<FabricCoverage>().Configure(slot);
		}
		// Head pieces get a crown anchor 0.55 up and 0.25 forward in template space as the
		// CosmeticPlayerCrown target.
		if (slot == SemiFunc.CosmeticType.HEAD)
		{
			Transform crownAnchor = new GameObject("Crown Anchor").transform;
			crownAnchor.SetParent(template.transform, worldPositionStays: false);
			crownAnchor.localPosition = new Vector3(0f, 0.55f, 0.25f);
			template.AddComponent<CosmeticPlayerCrown>().targetMain = crownAnchor;
		}
		CosmeticAsset cosmeticAsset = ScriptableObject.CreateInstance<CosmeticAsset>();
		cosmeticAsset.name = internalName;
		cosmeticAsset.assetName = name;
		cosmeticAsset.type = slot;
		cosmeticAsset.status = CosmeticAsset.Status.Damaged;
		cosmeticAsset.rarity = SemiFunc.Rarity.MEGA_COMMON;
		cosmeticAsset.customTypeList = new List<CosmeticCustomCondition.Type>();
		cosmeticAsset.tintable = false;
		// The icon is set through the private field checked in Awake. LoadIcon throws on a missing
		// or unreadable image, which ends Awake and leaves the later pieces unregistered.
		iconField.SetValue(cosmeticAsset, LoadIcon(iconKey ?? piece, name));
		cosmeticAsset.prefab = NetworkPrefabs.RegisterNetworkPrefab("Cosmetics/" + internalName, template);
		// If either registration fails, both objects are destroyed and the piece stays out of
		// outfit, so Start neither waits on it nor unlocks it.
		if (cosmeticAsset.prefab == null || Cosmetics.RegisterCosmetic(cosmeticAsset) == null)
		{
			UnityEngine.Object.Destroy(template);
			UnityEngine.Object.Destroy(cosmeticAsset);
			Logger.LogError("Failed to register " + name + ".");
		}
		else
		{
			outfit.Add(cosmeticAsset);
			Logger.LogInfo($"Queued {name} for the {slot} slot.");
		}
	}

	/// <summary>
	/// Reads the embedded PNG named BoobeesSuits.&lt;piece&gt;.png. The 2×2 texture is a
	/// placeholder that LoadImage resizes, markNonReadable drops the CPU copy, and the sprite
	/// covers the whole image with a centred pivot.
	/// </summary>
	private static Sprite LoadIcon(string piece, string displayName)
	{
		using Stream stream = typeof(BoobeesSuitsPlugin).Assembly.GetManifestResourceStream("BoobeesSuits." + piece + ".png") ?? throw new InvalidDataException("Missing icon for " + piece + ".");
		using MemoryStream memoryStream = new MemoryStream();
		stream.CopyTo(memoryStream);
		Texture2D texture2D = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
		if (!texture2D.LoadImage(memoryStream.ToArray(), markNonReadable: true))
		{
			UnityEngine.Object.Destroy(texture2D);
			throw new InvalidDataException("Invalid icon for " + piece + ".");
		}
		texture2D.name = displayName;
		return Sprite.Create(texture2D, new Rect(0f, 0f, texture2D.width, texture2D.height), new Vector2(0.5f, 0.5f));
	}
}
