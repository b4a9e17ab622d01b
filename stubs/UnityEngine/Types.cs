// Stand-in for the Unity engine (not the engine): its value types, statics and UI components, only
// the members the game calls. Settings the host sets: Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static Color white { get { return new Color(1f, 1f, 1f); } }

		public static Color Lerp(Color from, Color to, float t)
		{
			t = Math.Clamp(t, 0f, 1f);
			return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
		}
	}

	public enum SystemLanguage { English, Russian }

	public static class Mathf
	{
		public static int Min(int a, int b) { return Math.Min(a, b); }
	}

	public static class Random
	{
		static readonly System.Random s_random = new System.Random();
		public static int Range(int min, int max) { return s_random.Next(min, max); }
	}

	public static class Time
	{
		public static float deltaTime { get { return Engine.deltaTime; } }
		public static float realtimeSinceStartup { get { return Engine.time; } }
	}

	public static class Debug
	{
		/// <summary>
		/// This stub writes to standard output with a "log: " prefix, unlike Unity, which writes to
		/// its own log.
		/// </summary>
		public static void Log(object message) { Console.WriteLine("log: " + message); }
	}

	public static class Application
	{
		public static string persistentDataPath = Path.Combine(Path.GetTempPath(), "game-data");
		/// <summary>
		/// This stub only logs the URL and opens nothing, unlike Unity, which opens it.
		/// </summary>
		public static void OpenURL(string url) { Debug.Log("open " + url); }
	}

	public static class SystemInfo
	{
		/// <summary>
		/// This stub returns the machine name, unlike Unity's per-device identifier.
		/// </summary>
		public static string deviceUniqueIdentifier { get { return Environment.MachineName; } }
	}

	public static class Screen
	{
		public static int width = 1280, height = 720;

		/// <summary>
		/// This stub ignores fullscreen and changes the size at once, unlike Unity, which switches
		/// after the current frame.
		/// </summary>
		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
		}
	}

	/// <summary>Prefabs the host registers by path.</summary>
	public static class Resources
	{
		public static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

		public static T Load<T>(string path) where T : Object
		{
			return prefabs.TryGetValue(path, out GameObject go) ? go as T ?? go.GetComponent<T>() : null;
		}
	}

	/// <summary>Strings kept in a file under Application.persistentDataPath.</summary>
	public static class PlayerPrefs
	{
		static string s_path;
		static Dictionary<string, string> s_values;

		static Dictionary<string, string> Values
		{
			get
			{
				string path = Path.Combine(Application.persistentDataPath, "prefs.txt");
				if (path != s_path)
				{
					s_path = path;
					s_values = File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('\t', 2)).ToDictionary(p => p[0], p => p[1]) : new Dictionary<string, string>();
				}
				return s_values;
			}
		}

		public static bool HasKey(string key) { return Values.ContainsKey(key); }
		public static string GetString(string key) { return Values.TryGetValue(key, out string v) ? v : ""; }
		/// <summary>
		/// This stub writes the file on every set, unlike Unity, which keeps changes until
		/// PlayerPrefs.Save or quit.
		/// </summary>
		public static void SetString(string key, string value) { Values[key] = value; Save(); }
		public static void DeleteKey(string key) { Values.Remove(key); Save(); }

		static void Save()
		{
			Directory.CreateDirectory(Application.persistentDataPath);
			File.WriteAllLines(s_path, s_values.Select(p => p.Key + "\t" + p.Value));
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public int buildIndex;
		public string name { get { return Engine.SceneName(buildIndex); } }
	}

	public static class SceneManager
	{
		public static void LoadScene(int index) { Engine.LoadScene(index); }
		public static void LoadScene(string name) { Engine.LoadScene(Engine.SceneIndex(name)); }
		public static Scene GetActiveScene() { return new Scene { buildIndex = Engine.activeScene }; }
	}
}

namespace UnityEngine.UI
{
	public class ScrollRect : Behaviour
	{
		public float verticalNormalizedPosition;
	}

	public class InputField : Behaviour
	{
		public string text = "";
		public bool interactable = true;
		public bool isFocused;
		public void ActivateInputField() { isFocused = true; }
		public void Select() { isFocused = true; }
	}

	public class Image : Behaviour
	{
		public Color color = Color.white;
	}
}
