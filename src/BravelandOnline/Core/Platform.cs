using RalteNex;
using UnityEngine;

namespace BravelandOnline.Core
{
	public enum CreatureFaction { Knights, Northern, Pirates }

	public static class Tables
	{
		public static readonly string[] CityMusic = { "city_theme_1", "city_theme_2", "city_theme_3" };
	}

	/// <summary>The device's extras: the password salt in PlayerPrefs, the device id, and analytics
	/// events, which are a service: they are logged.</summary>
	public class PlatformExtrasManager : GlobalSingleton<PlatformExtrasManager>
	{
		const string SaltKey = "salt";

		public void SaveSalt(string salt) { PlayerPrefs.SetString(SaltKey, salt); }
		public bool HasSalt() { return PlayerPrefs.HasKey(SaltKey); }
		public string GetSalt() { return PlayerPrefs.GetString(SaltKey); }
		public void DeleteSalt() { PlayerPrefs.DeleteKey(SaltKey); }
		public string GetDeviceId() { return SystemInfo.deviceUniqueIdentifier; }
		public void LogSuccessfulTutorial(string step) { Debug.Log("analytics tutorial " + step); }
		public void TrackNewGame() { Debug.Log("analytics new_game"); }
	}

	/// <summary>What the operating system does: sharing is logged, a link is opened.</summary>
	public static class PlatformUtilities
	{
		public static void Share(string image, string link, string title) { Debug.Log("share " + title + " " + link); }
		public static void OpenUrl(string url) { Application.OpenURL(url); }
	}
}
