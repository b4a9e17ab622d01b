// The start: plays Unity's part for the game. It builds the scenes and prefabs the game names, runs
// frames, takes taps and typing by object name, and starts the game server's stand-in on loopback.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BravelandOnline;
using BravelandOnline.Core;
using RalteNex;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GameHost
{
	public sealed class Host : IDisposable
	{
		public readonly GameServer.Server server;

		/// <summary>Starts the server stand-in (a new one unless given), builds the prefabs and scenes
		/// and loads "loader".</summary>
		public Host(string dataPath, GameServer.Server server = null)
		{
			this.server = server ?? new GameServer.Server();
			Engine.Reset();
			Resources.prefabs.Clear();
			Application.persistentDataPath = dataPath;
			GameConfig.serverUrl = this.server.Start();
			foreach (Type popup in new[] { typeof(AlertPopup), typeof(PromptPopup), typeof(LoadingPopup), typeof(PvpMatchingPopup) })
				Prefab(popup, popup.Name);
			Prefab(typeof(AuthenticateEmailPopup), "ChangeUserProfilePopup");
			Prefab(typeof(RegisterEmailPopup), "RegisterUserProfilePopup");
			var chat = (ClansPopupChat)Prefab(typeof(ClansPopupChat), "ClansPopupChat");
			chat.chatButtonIcon.gameObject.AddComponent<Rotation>().enabled = false;
			Group(chat.inputArea, chat.inputField, chat.inputBackground);
			Build(typeof(OuterClick), "outside", chat.transform);

			Engine.AddScene("loader", () => Build(typeof(LoaderScreen), "loader"));
			Engine.AddScene("lobby", () =>
			{
				var lobby = (LobbyScreen)Screen(typeof(LobbyScreen), "lobby");
				Group(lobby.panel1, lobby.playAsGuest, lobby.playAsVK, lobby.center);
				Group(lobby.panel2, lobby.play, lobby.register, lobby.logout);
				Group(lobby.panel3, lobby.nameText, lobby.continuee, lobby.contLogout);
			});
			Engine.AddScene("license_game", () => Screen(typeof(NewGameScreen), "license_game"));
			Engine.AddScene("comics_start", () => new GameObject("comics_start"));
			Engine.AddScene("main", () =>
			{
				var clans = (PPSpriteButton)Build(typeof(PPSpriteButton), "clans", new GameObject("main").transform);
				clans.Tap = b => Popup.Spawn(Resources.Load<Popup>("Prefabs/ClansPopupChat"));
			});
			SceneManager.LoadScene("loader");
		}

		/// <summary>
		/// An object with the component, each public field that holds a component or GameObject filled
		/// with a child of the field's name; fields named ...Prototype hold prefabs. A prefab is kept
		/// and never awake itself.
		/// </summary>
		static Component Build(Type type, string name, Transform parent = null, bool prefab = false)
		{
			var go = new GameObject(name) { asset = prefab, kept = prefab };
			go.SetActive(false);
			go.transform.SetParent(parent, false);
			Component component = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.AddComponent(type);
			foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				Type t = f.FieldType == typeof(PPButtonBase) ? typeof(PPSpriteButton) : f.FieldType == typeof(GameObject) ? typeof(Transform) : f.FieldType;
				if (f.DeclaringType == typeof(PPButtonBase) || !typeof(Component).IsAssignableFrom(t))
					continue;
				bool template = f.Name.EndsWith("Prototype");
				Component child = Build(t, f.Name, template ? null : go.transform, template);
				f.SetValue(component, f.FieldType == typeof(GameObject) ? child.gameObject : child);
			}
			go.SetActive(true);
			return component;
		}

		static Component Prefab(Type type, string name)
		{
			Component prefab = Build(type, name, null, true);
			Resources.prefabs["Prefabs/" + name] = prefab.gameObject;
			return prefab;
		}

		static Component Screen(Type type, string name)
		{
			Component screen = Build(type, name);
			screen.gameObject.AddComponent<Camera>();
			return screen;
		}

		/// <summary>Puts members under the panel, which starts hidden.</summary>
		static void Group(GameObject panel, params Component[] members)
		{
			foreach (Component member in members)
				member.transform.SetParent(panel.transform, false);
			panel.SetActive(false);
		}

		/// <summary>The chat's tap outside, wired to the popup it lies in.</summary>
		class OuterClick : PPSpriteButton
		{
			void Awake() { Tap = b => transform.parent.gameObject.GetComponent<ClansPopupChat>().OnOuterClick(); }
		}

		public string scene { get { return SceneManager.GetActiveScene().name; } }

		public void Frame() { Engine.Frame(); }

		/// <summary>Runs frames until the condition holds or the real-time limit passes.</summary>
		public bool Until(Func<bool> condition, double seconds = 10)
		{
			var clock = Stopwatch.StartNew();
			while (!condition())
			{
				if (clock.Elapsed.TotalSeconds > seconds)
					return false;
				Frame();
				Thread.Sleep(1);
			}
			return true;
		}

		/// <summary>Runs frames for the given simulated seconds.</summary>
		public void Wait(float seconds)
		{
			for (float t = 0f; t < seconds; t += Engine.deltaTime)
			{
				Frame();
				Thread.Sleep(1);
			}
		}

		/// <summary>The newest active object of that name with a component T.</summary>
		public T Find<T>(string name) where T : class
		{
			return Engine.Roots.Where(r => !r.kept).SelectMany(r => r.Tree()).Where(g => g.name == name && g.activeInHierarchy)
				.Select(g => g.GetComponent<T>()).LastOrDefault(c => c != null);
		}

		public string Tap(string name)
		{
			PPButtonBase button = Find<PPButtonBase>(name);
			return button == null ? "no button " + name : button.OnTap() ? "tapped " + name : name + " takes no tap now";
		}

		public string Type(string name, string text)
		{
			InputField field = Find<InputField>(name);
			if (field == null)
				return "no input " + name;
			field.text = text;
			return "typed into " + name;
		}

		/// <summary>The active objects, indented by depth, with their texts.</summary>
		public string Look()
		{
			var text = new StringBuilder("scene " + scene + "\n");
			foreach (GameObject root in Engine.Roots.Where(r => !r.kept))
				Describe(root, 0, text);
			return text.ToString();
		}

		static void Describe(GameObject g, int depth, StringBuilder text)
		{
			if (!g.activeSelf)
				return;
			text.Append(' ', depth * 2).Append(g.name);
			foreach (Component c in g.components)
				text.Append(c switch
				{
					PPButtonBase b => b.IsEnabled ? " [button]" : " [button, disabled]",
					PPTextMesh t when t.text != "" => ": " + t.text + (t.opacity == 0f ? " (hidden)" : ""),
					InputField f => " [input: " + f.text + "]",
					PPSprite s => (s.sprite == "" ? "" : " (" + s.sprite + ")") + (s.opacity == 0f ? " (hidden)" : ""),
					PPOpacityController o when o.opacity == 0f => " (hidden)",
					_ => "",
				});
			text.Append('\n');
			foreach (Transform child in g.transform.children)
				Describe(child.gameObject, depth + 1, text);
		}

		public void Dispose() { server.Stop(); }
	}
}
