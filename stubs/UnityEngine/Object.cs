// Stand-in for the Unity engine (not the engine): the objects, components, coroutines, frames and
// scenes that the game's scripts call, run by the host in plain .NET with a simulated clock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		public virtual string name { get; set; }

		public static bool operator ==(Object a, Object b)
		{
			bool deadA = a is null || a.destroyed, deadB = b is null || b.destroyed;
			return deadA || deadB ? deadA && deadB : ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return o != null; }
		public override bool Equals(object o) { return o is Object u ? this == u : o is null && destroyed; }
		public override int GetHashCode() { return base.GetHashCode(); }

		public static T Instantiate<T>(T original) where T : Object
		{
			GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
			var map = new Dictionary<Object, Object>();
			GameObject copy = source.CloneTree(map);
			foreach (var pair in map)
				if (pair.Key is Component from)
					CopyFields(from, (Component)pair.Value, map);
			copy.name = source.name + "(Clone)";
			if (copy.activeInHierarchy)
				copy.Wake();
			return (T)map[original];
		}

		// As Unity's serialisation does: public fields are copied, references inside the copied
		// hierarchy point at the clones.
		static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			foreach (FieldInfo f in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				object v = f.GetValue(from);
				if (v is Object o && map.TryGetValue(o, out Object mapped))
					v = mapped;
				else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
				{
					var copy = (Array)a.Clone();
					for (int i = 0; i < copy.Length; i++)
						if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m))
							copy.SetValue(m, i);
					v = copy;
				}
				f.SetValue(to, v);
			}
		}

		public static void Destroy(Object o)
		{
			if (o is GameObject go)
				go.Kill();
			else if (o != null)
				o.destroyed = true;
		}

		public static void Destroy(GameObject o, float delay)
		{
			Engine.doomed.Add((o, Engine.time + delay));
		}

		public static void DontDestroyOnLoad(Object o)
		{
			(o is Component c ? c.gameObject : (GameObject)o).kept = true;
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool kept, awake;
		/// <summary>A prefab: never awake itself, its clones are.</summary>
		internal bool asset;
		bool _active = true;
		public Transform transform { get; }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return _active; } }
		public bool activeInHierarchy { get { return _active && !asset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

		public GameObject(string name = "GameObject")
		{
			this.name = name;
			transform = new RectTransform();
			Attach(transform);
			Engine.roots.Add(this);
		}

		public void SetActive(bool value)
		{
			_active = value;
			if (activeInHierarchy)
				Wake();
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type type)
		{
			var c = (Component)Activator.CreateInstance(type);
			Attach(c);
			if (activeInHierarchy)
			{
				awake = true;
				Engine.Awake(c);
			}
			return c;
		}

		void Attach(Component c)
		{
			c.gameObject = this;
			components.Add(c);
		}

		public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

		public T[] GetComponentsInChildren<T>()
		{
			return Tree().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
		}

		internal IEnumerable<GameObject> Tree()
		{
			yield return this;
			foreach (Transform child in transform.children.ToList())
				foreach (GameObject g in child.gameObject.Tree())
					yield return g;
		}

		// Awake runs once, when the object is first active in the hierarchy.
		internal void Wake()
		{
			foreach (GameObject g in Tree())
			{
				if (g.awake || !g.activeInHierarchy)
					continue;
				g.awake = true;
				foreach (Component c in g.components.ToList())
					Engine.Awake(c);
			}
		}

		internal GameObject CloneTree(Dictionary<Object, Object> map)
		{
			var copy = new GameObject(name) { _active = _active };
			map[this] = copy;
			map[transform] = copy.transform;
			copy.transform.localPosition = transform.localPosition;
			foreach (Component c in components)
				if (!(c is Transform))
				{
					var cc = (Component)Activator.CreateInstance(c.GetType());
					copy.Attach(cc);
					map[c] = cc;
				}
			foreach (Transform child in transform.children)
				child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
			return copy;
		}

		internal void Kill()
		{
			foreach (GameObject g in Tree().ToList())
			{
				if (g.destroyed)
					continue;
				g.destroyed = true;
				foreach (Component c in g.components)
				{
					c.destroyed = true;
					Engine.Send(c, "OnDestroy");
				}
			}
			transform.SetParent(null, false);
			Engine.roots.Remove(this);
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
		public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(); }
	}

	public class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();
		public Transform parent { get; private set; }
		public Quaternion localRotation = Quaternion.identity;
		public Vector2 localPosition;

		public void SetParent(Transform p, bool worldPositionStays)
		{
			parent?.children.Remove(this);
			parent = p;
			if (p != null)
			{
				p.children.Add(this);
				Engine.roots.Remove(gameObject);
			}
			else if (!gameObject.destroyed && !Engine.roots.Contains(gameObject))
				Engine.roots.Add(gameObject);
		}

		public void SetSiblingIndex(int index)
		{
			parent.children.Remove(this);
			parent.children.Insert(Math.Min(index, parent.children.Count), this);
		}
	}

	public class RectTransform : Transform { }

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool started;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var c = new Coroutine { owner = this, routine = routine };
			c.stack.Push(routine);
			c.Step();
			if (!c.done)
				Engine.coroutines.Add(c);
			return c;
		}

		public void StopCoroutine(IEnumerator routine)
		{
			foreach (Coroutine c in Engine.coroutines)
				if (c.routine == routine)
					c.done = true;
		}
	}

	public class Camera : Behaviour
	{
		public float orthographicSize = 5f;
		public float aspect = 16f / 9f;
	}

	public class CanvasGroup : Behaviour
	{
		public float alpha = 1f;
	}
}
