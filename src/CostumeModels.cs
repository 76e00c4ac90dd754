/*
 * Loads a gzip mesh pack of standing and optional crouching shapes, each with its own textured
 * material, and builds renderer objects from them by key. The constructor reads the whole pack
 * once. Add places one piece under a parent and adds an OutfitPose only when the piece has a
 * distinct crouching mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace BoobeesSuits;

internal sealed class CostumeModels
{
	private readonly struct Shape
	{
		internal readonly Mesh Mesh;

		internal readonly Material Material;

		internal Shape(Mesh mesh, Material material)
		{
			Mesh = mesh;
			Material = material;
		}
	}

	private readonly string prefix;

	private readonly Dictionary<string, (Shape StandingGeometry, Shape CrouchingGeometry)> pieces = new Dictionary<string, (Shape, Shape)>(StringComparer.Ordinal);

	internal CostumeModels(Shader shader, string resourcePrefix, int count)
	{
		prefix = resourcePrefix;
		using GZipStream gzipStream = new GZipStream(SuitModels.Resource(prefix + ".bin.gz"), CompressionMode.Decompress);
		using BinaryReader binaryReader = new BinaryReader(gzipStream);
		// The header must hold the expected marker and exactly count entries. A mismatch, a
		// truncated stream or a duplicate key throws and stops construction.
		if (binaryReader.ReadUInt32() != 844317250 || binaryReader.ReadByte() != count)
		{
			throw new InvalidDataException("Invalid " + prefix + " mesh pack.");
		}
		for (int i = 0; i < count; i++)
		{
			string key = binaryReader.ReadString();
			bool hasCrouch = binaryReader.ReadBoolean();
			Shape stand = ReadShape(binaryReader, shader, key, crouching: false);
			// Without a crouch shape the standing one is reused, which Add detects by comparing
			// meshes.
			Shape crouch = hasCrouch ? ReadShape(binaryReader, shader, key, crouching: true) : stand;
			pieces.Add(key, (stand, crouch));
		}
		// Any byte left after the last entry marks the pack as corrupt.
		if (gzipStream.ReadByte() != -1)
		{
			throw new InvalidDataException("Unexpected data after the " + prefix + " meshes.");
		}
	}

	internal void Add(Transform parent, string name)
	{
		(Shape stand, Shape crouch) = pieces[name];
		GameObject gameObject = new GameObject(prefix + " " + name);
		gameObject.transform.SetParent(parent, worldPositionStays: false);
		gameObject.AddComponent<MeshFilter>().sharedMesh = stand.Mesh;
		gameObject.AddComponent<MeshRenderer>().sharedMaterial = stand.Material;
		if (stand.Mesh != crouch.Mesh)
		{
			gameObject.AddComponent<OutfitPose>().Configure(stand.Mesh, crouch.Mesh, stand.Material, crouch.Material);
		}
	}

	private Shape ReadShape(BinaryReader reader, Shader shader, string name, bool crouching)
	{
		Mesh mesh = SuitModels.ReadMesh(reader, prefix + " " + name, usesAtlas: true, crouching);
		// For example, prefix "Sneaker" with name "sweater" and crouching set gives
		// Sneaker-sweater-crouch.png.
		string textureName = prefix + "-" + name + (crouching ? "-crouch" : "") + ".png";
		Material material = SuitModels.Fabric(shader, textureName);
		// Winter body and sleeve textures are set to repeat, and the winter hat adds an emission
		// map at 1.25× white.
		if (prefix == "Winter" && (name == "sweater" || name == "abdomen" || name.StartsWith("sleeve-", StringComparison.Ordinal)))
		{
			material.mainTexture.wrapMode = TextureWrapMode.Repeat;
		}
		if (prefix == "Winter" && name == "hat")
		{
			material.SetTexture("_EmissionMap", SuitModels.LoadTexture("Winter-hat-emission.png", false));
			material.SetColor("_EmissionColor", Color.white * 1.25f);
			material.EnableKeyword("_EMISSION");
		}
		return new Shape(mesh, material);
	}
}
