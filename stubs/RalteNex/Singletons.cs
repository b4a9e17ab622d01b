// Working replacement of the studio's UI framework (RalteNex), written from its callers in the
// game: the scene singleton and the global singleton kept across scenes.
using UnityEngine;

namespace RalteNex
{
	/// <summary>One per scene: current is set in Awake, then DoAwake runs.</summary>
	public class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
	{
		public static T current { get; private set; }

		void Awake()
		{
			current = (T)this;
			DoAwake();
		}

		protected virtual void DoAwake() { }
	}

	/// <summary>Made on first use, on an object kept across scene loads.</summary>
	public class GlobalSingleton<T> : MonoBehaviour where T : GlobalSingleton<T>
	{
		static T s_current;

		public static T current
		{
			get
			{
				if (s_current == null)
				{
					var go = new GameObject(typeof(T).Name);
					DontDestroyOnLoad(go);
					s_current = go.AddComponent<T>();
				}
				return s_current;
			}
		}
	}
}
