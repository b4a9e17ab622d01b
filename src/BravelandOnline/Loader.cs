using System.Collections;
using LitJson;
using BravelandOnline.Core;
using RalteNex;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BravelandOnline
{
	/// <summary>The loading curtain between scenes.</summary>
	public class Loader : GlobalSingleton<Loader>
	{
		public bool isShown;

		public static void LoadLevel(string name)
		{
			current.isShown = true;
			SceneManager.LoadScene(name);
		}

		public static Loader FinishLoading() { return current; }

		public Coroutine Hide() { return StartCoroutine(HideCoroutine()); }

		IEnumerator HideCoroutine()
		{
			yield return null;
			isShown = false;
		}
	}

	/// <summary>
	/// The first scene: loads the player's cache, signs a returning player in through its provider
	/// with the last session, then opens the lobby.
	/// </summary>
	public class LoaderScreen : MonoBehaviour
	{
		public static void InitializeGame()
		{
			Player player = Player.current;
			string cache = SaveManager.current.Read(SaveManager.CacheFile);
			if (cache != null)
				player.cache = JsonMapper.ToObject<PlayerCache>(cache);
			string save = SaveManager.current.Read(SaveManager.SaveFile);
			player.level = save != null ? JObject.Parse(save).Int("level", 1) : 1;
			player.isLoaded = true;
		}

		IEnumerator Start()
		{
			if (!Player.current.isLoaded)
				InitializeGame();
			PlayerCache cache = Player.current.cache;
			if (!string.IsNullOrEmpty(cache.remoteToken) || cache.registerType != 0)
			{
				RegisterProviderOperation operation = RegisterProvider.GetRegisterProvider(cache.registerType).Login(this, cache.lastSession);
				while (!operation.IsCompleted)
					yield return null;
			}
			Loader.LoadLevel("lobby");
		}
	}

	public class CommonUI : GlobalSingleton<CommonUI>
	{
		public Color negativeColor = new Color(0.9f, 0.2f, 0.2f);

		public void MakeInvalidVersionPopup(string text, System.Action onClose)
		{
			AlertPopup.Create(text).onClose = p => onClose?.Invoke();
		}
	}

	/// <summary>A new resolution stays only once the player confirms it; the one before is kept till then.</summary>
	public static class ChangeResolutionScreen
	{
		public static bool shouldConfirm;
		static int s_width, s_height;

		public static void Apply(int width, int height)
		{
			s_width = Screen.width;
			s_height = Screen.height;
			Screen.SetResolution(width, height, false);
			shouldConfirm = true;
		}

		public static void Revert()
		{
			Screen.SetResolution(s_width, s_height, false);
			shouldConfirm = false;
		}

		public static void Confirm() { shouldConfirm = false; }
	}
}
