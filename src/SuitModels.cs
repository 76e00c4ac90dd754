/*
 * Builds the outfit's meshes and materials from embedded resources, then attaches named outfit
 * pieces to a parent on request. The constructor decompresses a mesh pack holding named
 * stand/crouch mesh pairs and creates three fabric materials. Skin weights are baked into the
 * meshes while they are read, so Add only wires up matching bones. The bone arrays in
 * AddSpringBodice and AddSeam must keep the order and count that BindCloth and BindSeam assume:
 * three bones for the bodice and two for a seam.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace BoobeesSuits;

internal sealed class SuitModels
{
    /// <summary>
    /// Keyed by exact, case-sensitive piece name. A duplicate name in the pack makes the
    /// constructor throw, and Add throws for a name that was never loaded.
    /// </summary>
    private readonly Dictionary<string, (Mesh Stand, Mesh Crouch)> meshes =
        new(System.StringComparer.Ordinal);
    private readonly Material patterned, sleeve, sock;

    internal SuitModels(Shader shader)
    {
        using var stream = new GZipStream(Resource("Outfit.bin.gz"), CompressionMode.Decompress);
        using var reader = new BinaryReader(stream);
        // The header is a 32-bit tag and a byte that must both match fixed values. Because of
        // short-circuiting, the byte is only read if the tag matches.
        if (reader.ReadUInt32() != 0x31534242 || reader.ReadByte() != 10) throw new InvalidDataException("Invalid Boobees outfit mesh pack.");

        // Each entry is a name followed by its stand mesh and then its crouch mesh, read in that
        // order because tuple elements are evaluated left to right.
        for (int i = 0; i < 10; i++)
        {
            string name = reader.ReadString();
            // Only the patterned pieces get tangents, which they need because the patterned
            // material carries a normal map. Sleeve and sock pieces skip them.
            bool atlas = !name.EndsWith("Sleeve", System.StringComparison.Ordinal) &&
                !name.EndsWith("Sock", System.StringComparison.Ordinal);
            meshes.Add(name, (ReadMesh(reader, name, atlas, false), ReadMesh(reader, name, atlas, true)));
        }

        // The pack must end exactly after the tenth entry, so any trailing bytes reject it.
        if (stream.ReadByte() != -1) throw new InvalidDataException("Unexpected data after the outfit meshes.");
        patterned = Fabric(shader, "Fabric.png");
        // The normal map is loaded as linear data so that its values are not colour-converted.
        patterned.SetTexture("_BumpMap", LoadTexture("FabricNormal.png", true));
        patterned.SetFloat("_BumpScale", 0.75f);
        patterned.EnableKeyword("_NORMALMAP");
        sleeve = Fabric(shader, "SleeveFabric.png");
        sock = Fabric(shader, "SockFabric.png");
    }

    internal void Add(Transform parent, string name)
    {
        var item = meshes[name];
        GameObject piece = new(name);
        piece.transform.SetParent(parent, false);
        // Every piece gets both its stand and crouch mesh, whatever renderer is added afterwards.
        piece.AddComponent<OutfitPose>().Configure(item.Stand, item.Crouch);
        if (name == "Bodice")
        {
            AddSpringBodice(piece, item.Stand, item.Crouch);
            return;
        }
        if (name is "Hood Lower" or "Hem")
        {
            AddSeam(piece, item.Stand, item.Crouch, name == "Hood Lower");
            return;
        }
        // Plain pieces start out showing the stand mesh.
        piece.AddComponent<MeshFilter>().sharedMesh = item.Stand;
        piece.AddComponent<MeshRenderer>().sharedMaterial = name.EndsWith("Sleeve", System.StringComparison.Ordinal) ? sleeve :
            name.EndsWith("Sock", System.StringComparison.Ordinal) ? sock : patterned;
    }

    /// <summary>
    /// Skins the bodice to its own root and to two child springs, one for each side.
    /// </summary>
    private void AddSpringBodice(GameObject piece, Mesh stand, Mesh crouch)
    {
        Transform root = piece.transform;
        Transform leftSpring = new GameObject("Left Cloth Spring").transform;
        Transform rightSpring = new GameObject("Right Cloth Spring").transform;
        leftSpring.SetParent(root, false);
        rightSpring.SetParent(root, false);
        SkinnedMeshRenderer renderer = piece.AddComponent<SkinnedMeshRenderer>();
        renderer.rootBone = root;
        // The bone order is fixed: index 0 is the rigid root, 1 the left spring and 2 the right
        // spring, matching SkinWeight and the three identity bindposes. The springs start at
        // identity under the root, so at rest the mesh is undeformed.
        renderer.bones = new Transform[] { root, leftSpring, rightSpring };
        renderer.quality = SkinQuality.Bone4;
        renderer.sharedMesh = stand;
        renderer.sharedMaterial = patterned;
        // The bounds cover both poses so the renderer is not culled wrongly after a switch to the
        // crouch mesh.
        var bounds = stand.bounds;
        bounds.Encapsulate(crouch.bounds);
        renderer.localBounds = bounds;
        piece.AddComponent<BodiceMotion>().Configure(leftSpring, rightSpring);
    }

    private void AddSeam(GameObject piece, Mesh stand, Mesh crouch, bool lowerHood)
    {
        Transform cloth = new GameObject("Cloth overlap").transform;
        cloth.SetParent(piece.transform, false);
        SkinnedMeshRenderer renderer = piece.AddComponent<SkinnedMeshRenderer>();
        renderer.rootBone = piece.transform;
        // Index 0 is the rigid piece and 1 the overlapping cloth, as BindSeam assumes.
        renderer.bones = new Transform[] { piece.transform, cloth };
        renderer.sharedMesh = stand;
        renderer.sharedMaterial = patterned;
        var bounds = stand.bounds;
        bounds.Encapsulate(crouch.bounds);
        renderer.localBounds = bounds;
        piece.AddComponent<ClothSeam>().Configure(cloth, lowerHood);
    }

    internal static Mesh ReadMesh(BinaryReader reader, string name, bool usesAtlas, bool crouching)
    {
        int vertexCount = reader.ReadInt32();
        int indexCount = reader.ReadInt32();
        // The vertex limit of 65535 matches the 16-bit triangle indices read below, and the index
        // count must form whole triangles.
        if (vertexCount < 3 || vertexCount > 65535 || indexCount < 3 || indexCount > 240000 || indexCount % 3 != 0)
            throw new InvalidDataException("Invalid mesh dimensions for " + name + ".");
        Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = ReadVector(reader);
            normals[i] = ReadVector(reader);
            uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }
        int[] triangles = new int[indexCount];
        for (int i = 0; i < indexCount; i++)
        {
            // Indices are unsigned 16-bit values, so they are never negative; only the upper bound
            // needs checking.
            triangles[i] = reader.ReadUInt16();
            if (triangles[i] >= vertexCount) throw new InvalidDataException("Invalid triangle index in " + name + ".");
        }
        Mesh mesh = new() { name = name + (crouching ? " · Crouch" : " · Stand"), vertices = vertices, normals = normals, uv = uvs };
        mesh.SetTriangles(triangles, 0);
        if (usesAtlas) mesh.RecalculateTangents();
        if (name == "Bodice") BindCloth(mesh, vertices);
        if (name is "Hood Lower" or "Hem") BindSeam(mesh, vertices, name == "Hood Lower", crouching);
        // This frees the CPU-side copy, so it must come after tangents and bone weights are set.
        mesh.UploadMeshData(true);
        return mesh;
    }

    private static void BindSeam(Mesh mesh, Vector3[] positions, bool collar, bool crouching)
    {
        BoneWeight[] weights = new BoneWeight[positions.Length];
        for (int i = 0; i < weights.Length; i++)
        {
            float height = positions[i].y;
            // For the collar, vertices below height -0.197 follow the cloth fully, and the cloth
            // weight fades to 0 at -0.056. For example, at -0.1265 the cloth weight is 0.5. The
            // crouch hem is entirely rigid.
            float cloth = collar ? 1f - Ramp(-0.197f, -0.056f, height) :
                crouching ? 0f : 1f - Ramp(-0.29f, -0.105f, height);
            // The heavier bone always goes in slot 0, and the two weights sum to 1.
            weights[i] = cloth > 0.5f
                ? new BoneWeight { boneIndex0 = 1, weight0 = cloth, boneIndex1 = 0, weight1 = 1f - cloth }
                : new BoneWeight { boneIndex0 = 0, weight0 = 1f - cloth, boneIndex1 = 1, weight1 = cloth };
        }
        mesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity };
        mesh.boneWeights = weights;
        var bounds = mesh.bounds;
        bounds.Expand(0.38f);
        mesh.bounds = bounds;
    }

    /// <summary>
    /// Weights the front of the bodice between the rigid root and two mirrored side springs;
    /// the lowest and highest bands remain rigid.
    /// </summary>
    private static void BindCloth(Mesh mesh, Vector3[] positions)
    {
        var bounds = mesh.bounds;
        BoneWeight[] weights = new BoneWeight[positions.Length];
        for (int i = 0; i < positions.Length; i++)
        {
            Vector3 vertex = positions[i];
            // The height is normalised to 0–1 over this mesh's own bounds, which Unity
            // recalculated when the vertices were assigned.
            float height = Mathf.InverseLerp(bounds.min.y, bounds.max.y, vertex.y);
            float lower = Ramp(0.11f, 0.30f, height);
            float upper = 1f - Ramp(0.74f, 0.94f, height);
            float front = Ramp(0.258f, 0.326f, vertex.z);
            // The body factor is 0 below 11% of the height and above 94%, full between 30% and
            // 74%, and limited to the front, where z reaches 0.326 or more.
            float body = lower * upper * front;
            float left = body * LobeWeight(vertex, height, -0.116f);
            float right = body * LobeWeight(vertex, height, 0.116f);
            weights[i] = SkinWeight(left, right);
        }
        mesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity };
        mesh.boneWeights = weights;
        bounds.Expand(0.12f);
        mesh.bounds = bounds;
    }

    private static float LobeWeight(Vector3 vertex, float height, float center)
    {
        // The lobe is an ellipsoid centred at the given x, at 62% of the height and at z 0.361.
        // Its radii are 0.175 in x, 0.59 in height and 0.14 in z.
        Vector3 local = new((vertex.x - center) / 0.175f, (height - 0.62f) / 0.59f, (vertex.z - 0.361f) / 0.14f);
        float shape = Mathf.Max(0f, 1f - local.sqrMagnitude);
        // The squared falloff gives 1 at the centre and 0.5625 halfway along x (1 − 0.25 = 0.75,
        // squared).
        return shape * shape;
    }

    /// <summary>
    /// Three compare-swap steps sort the root, left and right weights in descending order, carrying
    /// their bone indices with them. For example, left 0.6 and right 0.1 give root 0.3, and the
    /// result is bone 1 at 0.6, bone 0 at 0.3 and bone 2 at 0.1.
    /// </summary>
    private static BoneWeight SkinWeight(float left, float right)
    {
        int first = 0, second = 1, third = 2;
        float wa = 1f - left - right, wb = left, wc = right;
        if (wa < wb) { (wa, wb) = (wb, wa); (first, second) = (second, first); }
        if (wb < wc) { (wb, wc) = (wc, wb); (second, third) = (third, second); }
        if (wa < wb) { (wa, wb) = (wb, wa); (first, second) = (second, first); }
        return new BoneWeight
        {
            boneIndex0 = first, boneIndex1 = second, boneIndex2 = third,
            weight0 = wa, weight1 = wb, weight2 = wc
        };
    }

    /// <summary>
    /// Returns 0 at or below begin and 1 at or above end, easing smoothly in between.
    /// </summary>
    private static float Ramp(float begin, float end, float value) =>
        Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(begin, end, value));

    private static Vector3 ReadVector(BinaryReader reader) =>
        new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    internal static Material Fabric(Shader shader, string name)
    {
        Material material = new(shader) { name = name, mainTexture = LoadTexture(name, false) };
        material.SetFloat("_Glossiness", 0.13f);
        return material;
    }

    internal static Texture2D LoadTexture(string name, bool linear)
    {
        using var resource = Resource(name);
        using MemoryStream buffer = new();
        resource.CopyTo(buffer);
        // The 2×2 size is replaced by LoadImage, which resizes the texture to the decoded image.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = name,
            wrapMode = TextureWrapMode.Clamp,
            anisoLevel = 4
        };
        // This fails on undecodable data. The final argument drops the CPU copy after upload.
        if (!ImageConversion.LoadImage(texture, buffer.ToArray(), true)) throw new InvalidDataException("Invalid outfit texture " + name + ".");
        return texture;
    }

    /// <summary>
    /// A missing resource throws instead of returning null.
    /// </summary>
    internal static Stream Resource(string name) =>
        typeof(SuitModels).Assembly.GetManifestResourceStream("BoobeesSuits.Assets." + name) ??
        throw new InvalidDataException("Missing outfit asset " + name + ".");
}
