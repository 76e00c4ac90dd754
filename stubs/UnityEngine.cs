// Stand-in for the Unity engine (UnityEngine), not the engine itself: only the members that the
// plug-in and its host call. Objects, components, the hierarchy, Instantiate and the MonoBehaviour
// messages work as the plug-in relies on; nothing is rendered. The host runs frames with
// EngineLoop.Frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
	internal bool destroyed;

	public virtual string name { get; set; }

	// Like Unity's, a destroyed object compares equal to null.
	public static bool operator ==(Object a, Object b)
	{
		bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
		return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
	}

	public static bool operator !=(Object a, Object b) => !(a == b);

	public override bool Equals(object other) => ReferenceEquals(this, other);

	public override int GetHashCode() => base.GetHashCode();

	// There is one scene here and it is never unloaded.
	public static void DontDestroyOnLoad(Object target) { }

	/// <summary>Destroys at once (Unity waits for the end of the frame): OnDisable, then OnDestroy.</summary>
	public static void Destroy(Object target)
	{
		if (target is GameObject root)
		{
			List<GameObject> tree = root.Tree().ToList();
			foreach (Component component in tree.SelectMany(g => g.components).ToList()) Kill(component);
			tree.ForEach(g => g.destroyed = true);
			root.transform.Attach(null);
		}
		else if (target is Component component)
		{
			Kill(component);
			component.gameObject.components.Remove(component);
		}
		else if (target is not null) target.destroyed = true;
	}

	private static void Kill(Component component)
	{
		if (component is MonoBehaviour behaviour)
		{
			if (behaviour.live)
			{
				behaviour.live = false;
				behaviour.Send("OnDisable");
			}
			if (behaviour.awoken) behaviour.Send("OnDestroy");
			EngineLoop.behaviours.Remove(behaviour);
		}
		component.destroyed = true;
	}

	/// <summary>
	/// Copies a hierarchy: new components of the same types, their public and [SerializeField] fields
	/// copied, and references to objects inside the copy (also in arrays and lists) pointed at the copies.
	/// </summary>
	public static GameObject Instantiate(GameObject original, Transform parent)
	{
		Dictionary<object, object> copies = new();
		GameObject Copy(GameObject source)
		{
			GameObject copy = new(source.name) { activeSelf = source.activeSelf };
			copies[source] = copy;
			copies[source.transform] = copy.transform;
			foreach (Component component in source.components.Where(c => c is not Transform)) copies[component] = copy.Attach(component.GetType());
			foreach (Transform child in source.transform.children) Copy(child.gameObject).transform.Attach(copy.transform);
			return copy;
		}
		object Remap(object value)
		{
			switch (value)
			{
				case Object item when copies.TryGetValue(item, out object copy):
					return copy;
				case Array array:
					Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
					for (int i = 0; i < array.Length; i++) newArray.SetValue(Remap(array.GetValue(i)), i);
					return newArray;
				case IList list when value.GetType().IsGenericType:
					IList newList = (IList)Activator.CreateInstance(value.GetType());
					foreach (object item in list) newList.Add(Remap(item));
					return newList;
				default:
					return value;
			}
		}
		GameObject clone = Copy(original);
		clone.name += "(Clone)";
		foreach (KeyValuePair<object, object> pair in copies.Where(p => p.Key is Component).ToList())
		{
			for (Type type = pair.Key.GetType(); type != typeof(Object); type = type.BaseType)
			{
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
						field.SetValue(pair.Value, Remap(field.GetValue(pair.Key)));
				}
			}
		}
		clone.transform.SetParent(parent, worldPositionStays: false);
		return clone;
	}
}

public sealed class GameObject : Object
{
	internal readonly List<Component> components = new();

	public GameObject(string name)
	{
		this.name = name;
		transform = (Transform)Attach(typeof(Transform));
	}

	public Transform transform { get; }

	public bool activeSelf { get; internal set; } = true;

	public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

	public void SetActive(bool value)
	{
		activeSelf = value;
		EngineLoop.Sync(this);
	}

	public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

	public Component AddComponent(Type type)
	{
		Component component = Attach(type);
		(component as MonoBehaviour)?.Sync();
		return component;
	}

	internal Component Attach(Type type)
	{
		Component component = (Component)Activator.CreateInstance(type, nonPublic: true);
		component.owner = this;
		components.Add(component);
		if (component is MonoBehaviour behaviour) EngineLoop.behaviours.Add(behaviour);
		return component;
	}

	public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

	public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

	public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

	public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
		Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

	internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.ToList().SelectMany(c => c.gameObject.Tree()));
}

public class Component : Object
{
	internal GameObject owner;

	public GameObject gameObject => owner;

	public Transform transform => owner.transform;

	public override string name { get => owner.name; set => owner.name = value; }

	public T GetComponent<T>() => owner.GetComponent<T>();

	/// <summary>
	/// This stub also searches inactive objects; Unity's default GetComponentInParent skips
	/// components on inactive GameObjects.
	/// </summary>
	public T GetComponentInParent<T>()
	{
		for (Transform t = transform; t != null; t = t.parent)
		{
			if (t.gameObject.GetComponent<T>() is T found) return found;
		}
		return default;
	}
}

/// <summary>Position and rotation only; nothing here is scaled.</summary>
public sealed class Transform : Component
{
	internal readonly List<Transform> children = new();

	private Transform parentTransform;

	public Vector3 localPosition;

	public Quaternion localRotation = Quaternion.identity;

	public Transform parent => parentTransform;

	public Vector3 position
	{
		get => parent == null ? localPosition : parent.TransformPoint(localPosition);
		set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
	}

	public Quaternion rotation
	{
		get => parent == null ? localRotation : parent.rotation * localRotation;
		set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
	}

	public void SetParent(Transform newParent, bool worldPositionStays = true)
	{
		Vector3 worldPosition = position;
		Quaternion worldRotation = rotation;
		Attach(newParent);
		if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
		EngineLoop.Sync(gameObject);
	}

	internal void Attach(Transform newParent)
	{
		parentTransform?.children.Remove(this);
		parentTransform = newParent;
		newParent?.children.Add(this);
	}

	public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

	public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

	public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
	{
		position = newPosition;
		rotation = newRotation;
	}

	public void SetLocalPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
	{
		localPosition = newPosition;
		localRotation = newRotation;
	}
}

public class Behaviour : Component
{
	[SerializeField]
	private bool isEnabled = true;

	public bool enabled
	{
		get => isEnabled;
		set
		{
			isEnabled = value;
			(this as MonoBehaviour)?.Sync();
		}
	}

	public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
	internal bool awoken, live, started;

	internal int Order => GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

	/// <summary>Calls a message if the script has it; like Unity, an exception is logged and play goes on.</summary>
	internal object Send(string message)
	{
		try
		{
			return GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
		}
		catch (TargetInvocationException e)
		{
			Console.Error.WriteLine($"{GetType().Name}.{message}: {e.InnerException}");
			return null;
		}
	}

	/// <summary>Awake when first active in the hierarchy, then OnEnable or OnDisable as that and enabled change.</summary>
	internal void Sync()
	{
		if (destroyed) return;
		if (!awoken && gameObject.activeInHierarchy)
		{
			awoken = true;
			Send("Awake");
		}
		if (isActiveAndEnabled != live)
		{
			live = !live;
			Send(live ? "OnEnable" : "OnDisable");
		}
	}
}

/// <summary>The host's frame loop: Start before a script's first frame, coroutines, then LateUpdate.</summary>
public static class EngineLoop
{
	internal static readonly List<MonoBehaviour> behaviours = new();

	private static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> coroutines = new();

	internal static void Sync(GameObject root)
	{
		foreach (MonoBehaviour behaviour in root.Tree().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList()) behaviour.Sync();
	}

	private static List<MonoBehaviour> Running() => behaviours.Where(b => b.isActiveAndEnabled).OrderBy(b => b.Order).ToList();

	public static void Frame(float deltaTime = 1f / 60f)
	{
		Time.deltaTime = deltaTime;
		var resumed = coroutines.ToList();
		foreach (MonoBehaviour behaviour in Running().Where(b => !b.started))
		{
			behaviour.started = true;
			if (behaviour.Send("Start") is IEnumerator routine && routine.MoveNext()) coroutines.Add((behaviour, routine));
		}
		// Whatever a coroutine yields, it resumes on the next frame; Unity honours yield
		// instructions such as WaitForSeconds.
		foreach (var coroutine in resumed)
		{
			// Coroutines end with their object's deactivation or destruction, as in Unity.
			if (coroutine.Owner == null || !coroutine.Owner.gameObject.activeInHierarchy || !coroutine.Routine.MoveNext()) coroutines.Remove(coroutine);
		}
		foreach (MonoBehaviour behaviour in Running().Where(b => b.started)) behaviour.Send("LateUpdate");
	}
}

public static class Time
{
	public static float deltaTime { get; internal set; }

	public static float fixedDeltaTime { get; set; } = 0.02f;
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
	public DefaultExecutionOrder(int order) => this.order = order;

	public int order { get; }
}

public class ScriptableObject : Object
{
	/// <summary>
	/// No Awake or OnEnable is sent to the new instance, unlike Unity's CreateInstance.
	/// </summary>
	public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
}

public struct Vector2
{
	public float x, y;

	public Vector2(float x, float y) { this.x = x; this.y = y; }

	public static Vector2 zero => default;

	public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);

	public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);

	public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
	{
		t = Mathf.Clamp(t, 0f, 1f);
		return new(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
	}
}

public struct Vector3
{
	public float x, y, z;

	public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

	public static Vector3 zero => default;

	public static Vector3 up => new(0f, 1f, 0f);

	public float sqrMagnitude => x * x + y * y + z * z;

	public float magnitude => (float)Math.Sqrt(sqrMagnitude);

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

	public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

	internal static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));

	internal static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

	public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion
{
	public float x, y, z, w;

	public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

	public static Quaternion identity => new(0f, 0f, 0f, 1f);

	public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

	public static Quaternion operator *(Quaternion a, Quaternion b) => new(
		a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
		a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
		a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
		a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

	public static Vector3 operator *(Quaternion q, Vector3 v)
	{
		// v + 2w(u × v) + 2u × (u × v), with u the vector part.
		Vector3 u = new(q.x, q.y, q.z);
		Vector3 t = Cross(u, v) * 2f;
		return v + t * q.w + Cross(u, t);
	}

	private static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}

public struct Matrix4x4
{
	public float m00, m11, m22, m33;

	public static Matrix4x4 identity => new() { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };
}

public static class Mathf
{
	public static float Abs(float f) => Math.Abs(f);

	public static float Min(float a, float b) => Math.Min(a, b);

	public static float Max(float a, float b) => Math.Max(a, b);

	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

	public static float InverseLerp(float a, float b, float value) => a != b ? Clamp((value - a) / (b - a), 0f, 1f) : 0f;

	public static float SmoothStep(float from, float to, float t)
	{
		t = Clamp(t, 0f, 1f);
		t = -2f * t * t * t + 3f * t * t;
		return to * t + from * (1f - t);
	}
}

public struct Bounds
{
	public Vector3 center, extents;

	public Vector3 min => center - extents;

	public Vector3 max => center + extents;

	public void Encapsulate(Bounds other)
	{
		Vector3 low = Vector3.Min(min, other.min), high = Vector3.Max(max, other.max);
		center = (low + high) / 2f;
		extents = (high - low) / 2f;
	}

	public void Expand(float amount) => extents += new Vector3(amount, amount, amount) / 2f;
}

public struct BoneWeight
{
	public int boneIndex0, boneIndex1, boneIndex2;

	public float weight0, weight1, weight2;
}

public sealed class Mesh : Object
{
	/// <summary>
	/// These are plain fields, so writing into the arrays changes the mesh itself; Unity's
	/// properties hand out copies.
	/// </summary>
	public Vector3[] vertices, normals;

	public Vector2[] uv;

	public int[] triangles;

	public Bounds bounds;

	public Matrix4x4[] bindposes;

	public BoneWeight[] boneWeights;

	public void SetTriangles(int[] indices, int submesh)
	{
		triangles = indices;
		bounds = new Bounds { center = vertices[0] };
		foreach (Vector3 vertex in vertices) bounds.Encapsulate(new Bounds { center = vertex });
	}

	// Tangents and the GPU copy only feed the renderer, which is not rebuilt here.
	public void RecalculateTangents() { }

	public void UploadMeshData(bool markNoLongerReadable) { }
}

public struct Color
{
	public float r, g, b, a;

	public static Color white => new() { r = 1f, g = 1f, b = 1f, a = 1f };

	public static Color operator *(Color c, float d) => new() { r = c.r * d, g = c.g * d, b = c.b * d, a = c.a * d };
}

public struct Rect
{
	public float x, y, width, height;

	public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public sealed class Shader : Object
{
	/// <summary>Standard is the engine's built-in shader; no other is known.</summary>
	public static Shader Find(string name) => name == "Standard" ? new Shader { name = name } : null;

	/// <summary>
	/// Always true here; in Unity it depends on the graphics device.
	/// </summary>
	public bool isSupported => true;
}

public sealed class Material : Object
{
	private readonly Dictionary<string, object> properties = new();

	public Material(Shader shader) => this.shader = shader;

	public Shader shader { get; }

	public Texture mainTexture
	{
		get => properties.TryGetValue("_MainTex", out object texture) ? (Texture)texture : null;
		set => SetTexture("_MainTex", value);
	}

	public void SetTexture(string property, Texture texture) => properties[property] = texture;

	public void SetFloat(string property, float value) => properties[property] = value;

	public void SetColor(string property, Color value) => properties[property] = value;

	public void EnableKeyword(string keyword) => properties[keyword] = true;
}

public enum TextureFormat { RGBA32 = 4 }

public enum TextureWrapMode { Repeat, Clamp }

public class Texture : Object
{
	public int width { get; internal set; }

	public int height { get; internal set; }

	public TextureWrapMode wrapMode;

	public int anisoLevel;
}

public sealed class Texture2D : Texture
{
	/// <summary>
	/// The format, mipChain and linear arguments are ignored and no pixels are kept, unlike Unity's
	/// Texture2D.
	/// </summary>
	public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
	{
		this.width = width;
		this.height = height;
	}
}

public static class ImageConversion
{
	/// <summary>Decodes a PNG or JPG into the texture, taking its size; false when the data is no image.</summary>
	public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
	{
		try
		{
			StbImageSharp.ImageResult image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			texture.width = image.Width;
			texture.height = image.Height;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}
}

public sealed class Sprite : Object
{
	public Texture2D texture { get; private set; }

	/// <summary>
	/// The rect and pivot are ignored, unlike Unity's Sprite.Create.
	/// </summary>
	public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
}

public class Renderer : Component
{
	public bool forceRenderingOff;

	public Material sharedMaterial;
}

public sealed class MeshRenderer : Renderer { }

public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

public sealed class SkinnedMeshRenderer : Renderer
{
	public Transform rootBone;

	public Transform[] bones;

	public SkinQuality quality;

	public Mesh sharedMesh;

	public Bounds localBounds;
}

public sealed class MeshFilter : Component
{
	public Mesh sharedMesh;
}
