// Working replacement of the studio's UI framework (RalteNex), written from its callers in the
// game: events, localisation from the strings file shipped with the game, and extensions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace RalteNex
{
	public class Event<T>
	{
		public event Action<T> fired;
		public void Fire(T value) { fired?.Invoke(value); }
	}

	public static class Utilities
	{
		public static readonly Encoding UTF8Encoding = new UTF8Encoding(false);
	}

	/// <summary>Messages from Strings/{locale}.txt beside the program, key=value lines.</summary>
	public static class Localization
	{
		public static SystemLanguage currentLocale = SystemLanguage.English;
		static Dictionary<string, string> s_messages;

		public static string GetMessage(string key)
		{
			if (s_messages == null)
				s_messages = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "Strings", currentLocale + ".txt"))
					.Where(l => l.Contains('=')).Select(l => l.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim().Replace("\\n", "\n"));
			return s_messages.TryGetValue(key, out string message) ? message : key;
		}
	}

	public static class Extensions
	{
		public static string IfEmpty(this string s, string alternative) { return string.IsNullOrEmpty(s) ? alternative : s; }

		/// <summary>Cuts a string longer than width characters, ending it with an ellipsis.</summary>
		public static string ScaleStringWidth(this string s, int width)
		{
			return s == null || s.Length <= width ? s : s.Substring(0, width - 1) + "…";
		}

		public static void AttachTo(this Transform t, Transform parent, Vector2 position)
		{
			t.SetParent(parent, false);
			t.localPosition = position;
		}

		/// <summary>Index of the first element that compares equal to key in a list sorted by
		/// compare, else the complement of the index where key would be inserted.</summary>
		public static int BinarySearchFirst<T, K>(this List<T> list, K key, Func<T, K, int> compare)
		{
			int low = 0, high = list.Count;
			while (low < high)
			{
				int mid = (low + high) / 2;
				if (compare(list[mid], key) < 0)
					low = mid + 1;
				else
					high = mid;
			}
			return low < list.Count && compare(list[low], key) == 0 ? low : ~low;
		}
	}
}
