// Working replacement of the studio's UI framework (RalteNex), written from its callers in the
// game: typed reads over LitJson's JsonData. A missing key or a value of another kind gives the
// default.
using System;
using System.Globalization;
using LitJson;

namespace RalteNex
{
	public class JValue
	{
		public readonly JsonData data;
		public JValue(JsonData data) { this.data = data; }

		public bool ContainsKey(string key) { return data.IsObject && data.ContainsKey(key) && data[key] != null; }
		JsonData Get(string key) { return ContainsKey(key) ? data[key] : null; }

		public string String() { return data.ToString(); }
		public string String(string key) { return Get(key)?.ToString(); }
		public long Long(string key) { return long.TryParse(String(key), out long v) ? v : 0L; }
		public int Int(string key, int def = 0) { return int.TryParse(String(key), out int v) ? v : def; }
		public bool Bool(string key, bool def = false) { JsonData v = Get(key); return v != null && v.IsBoolean ? (bool)v : def; }

		public DateTime DateTimeUtc(string key, DateTime def)
		{
			return DateTime.TryParse(String(key), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime v) ? v : def;
		}

		public JArray Array(string key) { JsonData v = Get(key); return v != null && v.IsArray ? new JArray(v) : null; }
	}

	public class JObject : JValue
	{
		public JObject(JsonData data) : base(data) { }
		public static JObject Parse(string json) { return new JObject(JsonMapper.ToObject(json)); }
	}

	public class JArray : JValue
	{
		public JArray(JsonData data) : base(data) { }
		public int Count { get { return data.Count; } }
		public JValue this[int i] { get { return new JValue(data[i]); } }
	}
}
