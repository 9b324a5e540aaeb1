// Stand-in for Unity (UnityEngine, UnityEngine.Events, UnityEngine.UI, TMPro): objects, components,
// transforms and buttons with the members the plug-in and the example call; no engine, scene or renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661
namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;

		public string name { get; set; }

		// As in Unity, a destroyed object is false and equals null.
		public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;
		public static bool operator ==(Object a, Object b) => (!a && !b) || ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);

		/// <summary>
		/// The copy is shallow and no Awake runs on it, whereas Unity builds fresh components from
		/// serialized fields and wakes them.
		/// </summary>
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
		{
			Component source = original as Component;
			GameObject copy = Clone(source ? source.gameObject : original as GameObject, parent);
			return source ? (T)(Object)copy.components[source.gameObject.components.IndexOf(source)] : (T)(Object)copy;
		}

		private static GameObject Clone(GameObject source, Transform parent)
		{
			GameObject copy = (GameObject)source.MemberwiseClone();
			copy.components = source.components.Select(c => (Component)c.MemberwiseClone()).ToList();
			copy.components.ForEach(c => c.gameObject = copy);
			copy.transform.children = new List<Transform>();
			copy.transform.parent = null;
			copy.transform.SetParent(parent, false);
			source.transform.children.ForEach(child => Clone(child.gameObject, copy.transform));
			return copy;
		}

		/// <summary>
		/// Destruction is immediate here, while Unity defers it to the end of the frame.
		/// </summary>
		public static void Destroy(Object o)
		{
			if (o is Component component)
			{
				component.gameObject.components.Remove(component);
				component.destroyed = true;
				return;
			}
			GameObject gameObject = (GameObject)o;
			gameObject.transform.SetParent(null, false);
			MarkDestroyed(gameObject);
		}

		private static void MarkDestroyed(GameObject gameObject)
		{
			gameObject.destroyed = true;
			gameObject.components.ForEach(c => c.destroyed = true);
			gameObject.SendMessage("OnDestroy");
			gameObject.transform.children.ForEach(child => MarkDestroyed(child.gameObject));
		}
	}

	public sealed class GameObject : Object
	{
		// The transform is always the first component.
		internal List<Component> components = new List<Component>();

		public Transform transform => (Transform)components[0];
		public bool activeSelf { get; private set; } = true;

		public GameObject(string name, params Type[] types)
		{
			this.name = name;
			Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
			foreach (Type type in types.Where(t => !typeof(Transform).IsAssignableFrom(t)))
			{
				AddComponent(type);
			}
		}

		/// <summary>
		/// Only the flag changes here, whereas Unity also calls OnEnable or OnDisable.
		/// </summary>
		public void SetActive(bool value) => activeSelf = value;

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			if (!includeInactive && !activeSelf)
			{
				return default(T);
			}
			T found = GetComponent<T>();
			foreach (Transform child in transform.children.Where(c => found == null))
			{
				found = child.gameObject.GetComponentInChildren<T>(includeInactive);
			}
			return found;
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			Component component = Attach((Component)Activator.CreateInstance(type, true));
			// Only Awake runs here, whereas Unity also calls OnEnable and, before the first
			// Update, Start.
			Call(component, "Awake");
			return component;
		}

		private Component Attach(Component component)
		{
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		/// <summary>
		/// A message that nothing answers is ignored here, while Unity's default option logs an
		/// error for it.
		/// </summary>
		public void SendMessage(string methodName) => components.ToList().ForEach(c => Call(c, methodName));

		private static void Call(Component component, string methodName)
		{
			MethodInfo method = component is MonoBehaviour
				? component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
				: null;
			method?.Invoke(component, null);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
	}

	public class Behaviour : Component
	{
	}

	public class MonoBehaviour : Behaviour
	{
	}

	public class Transform : Component
	{
		internal List<Transform> children = new List<Transform>();

		public Transform parent { get; internal set; }
		public Vector3 localPosition { get; set; }
		public Vector3 position => (parent ? parent.position : default(Vector3)) + localPosition;
		public int childCount => children.Count;

		/// <summary>
		/// worldPositionStays is ignored here, whereas Unity with true changes the local position
		/// to keep the world position.
		/// </summary>
		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			parent?.children.Remove(this);
			parent = newParent;
			parent?.children.Add(this);
		}

		public Transform GetChild(int index) => children[index];
		/// <summary>
		/// Only direct children are matched, by exact name, whereas Unity's Find also takes paths
		/// such as a/b.
		/// </summary>
		public Transform Find(string childName) => children.Find(c => c.gameObject.name == childName);
		public Vector3 InverseTransformPoint(Vector3 world) => world - position;
	}

	public sealed class RectTransform : Transform
	{
		public Rect rect;
		public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;

		// Bottom left, top left, top right, bottom right, as Unity orders them.
		public void GetWorldCorners(Vector3[] corners)
		{
			Vector3 at = position;
			corners[0] = at + new Vector3(rect.x, rect.y, 0f);
			corners[1] = at + new Vector3(rect.x, rect.y + rect.height, 0f);
			corners[2] = at + new Vector3(rect.x + rect.width, rect.y + rect.height, 0f);
			corners[3] = at + new Vector3(rect.x + rect.width, rect.y, 0f);
		}
	}

	public record struct Vector2(float x, float y)
	{
		public static Vector2 zero => default(Vector2);
		public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
		public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
		public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
		public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
		public override string ToString() => $"({x:0.###}, {y:0.###})";
	}

	public record struct Vector3(float x, float y, float z)
	{
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
	}

	public record struct Rect(float x, float y, float width, float height)
	{
		public Vector2 min => new Vector2(x, y);
	}

	public sealed class CanvasGroup : Behaviour
	{
		public float alpha = 1f;
		public bool blocksRaycasts = true;
		public bool interactable = true;
	}

	public static class Time
	{
		public static float unscaledTime { get; set; }
	}

	public static class Random
	{
		private static readonly System.Random Source = new System.Random();

		/// <summary>
		/// Always below 1 here, whereas Unity's value can also be exactly 1.
		/// </summary>
		public static float value => (float)Source.NextDouble();
	}

	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine(message);
	}
}

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public class UnityEvent
	{
		private readonly List<UnityAction> listeners = new List<UnityAction>();

		public void AddListener(UnityAction call) => listeners.Add(call);
		public void Invoke() => listeners.ToList().ForEach(call => call());
	}
}

namespace UnityEngine.UI
{
	public class Selectable : Behaviour
	{
		public bool interactable { get; set; } = true;
	}

	public class Button : Selectable
	{
		public sealed class ButtonClickedEvent : Events.UnityEvent
		{
		}

		public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
	}

	public sealed class LayoutElement : Behaviour
	{
		public bool ignoreLayout { get; set; }
	}
}

namespace TMPro
{
	public class TMP_Text : UnityEngine.Behaviour
	{
		public string text { get; set; }
	}
}
