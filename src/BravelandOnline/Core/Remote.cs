/*
 * The client side of a JSON-over-HTTP exchange with the game server. Remote.Send serializes the
 * body, adds the session when there is one and the client version, and starts a POST to serverUrl
 * plus the method name without waiting. Callers poll status until it leaves Working, then read
 * result or error. A reply holding an "error" key becomes a RemoteError with that code; any
 * failure to reach the server or parse the reply becomes the code "offline". RemoteRequestAuth and
 * RemoteRequestSecure add no behaviour and only mark what a request is for.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using LitJson;
using RalteNex;

namespace BravelandOnline.Core
{
	public static class GameConfig
	{
		/// <summary>
		/// Sent with every request; a server answer of "version_conflict" becomes UpdateRequired in
		/// Player.Login.
		/// </summary>
		public const string version = "1.0.0";

		/// <summary>The game server's address, a setting: the host points it at its server.</summary>
		public static string serverUrl;

		public static string GetVersionString() { return "v" + version; }
	}

	public enum RemoteRequestStatus { Working, Success, Error }

	public class RemoteError
	{
		public const string Offline = "offline";
		public readonly string code;
		public RemoteError(string code) { this.code = code; }
		public bool CheckOffline() { return code == Offline; }
	}

	/// <summary>One POST of JSON to the server; status turns from Working when the answer is in.</summary>
	public class RemoteRequest : IDisposable
	{
		/// <summary>
		/// One client is shared by every request. The 10-second timeout turns a silent server into
		/// an offline error.
		/// </summary>
		static readonly HttpClient s_http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		/// <summary>
		/// Volatile because the answer is stored on a task continuation while coroutines poll it
		/// from the frame loop. Status is written last, so a reader that sees it leave Working also
		/// sees result or error.
		/// </summary>
		volatile RemoteRequestStatus _status;
		public RemoteError error;
		public JObject result;
		public RemoteRequestStatus status { get { return _status; } }

		/// <summary>
		/// Post returns to Send at its first await, and the rest runs when the answer arrives.
		/// Every exception is caught inside, so a failure ends only as an error status.
		/// </summary>
		internal async void Post(string method, string body)
		{
			try
			{
				var answer = await s_http.PostAsync(GameConfig.serverUrl + "/" + method, new StringContent(body, Encoding.UTF8, "application/json"));
				JObject json = JObject.Parse(await answer.Content.ReadAsStringAsync());
				// An error key decides it whatever the HTTP status is; a body that isn't JSON
				// throws and is reported as offline.
				if (json.ContainsKey("error"))
					error = new RemoteError(json.String("error"));
				else
					result = json;
			}
			catch (Exception)
			{
				error = new RemoteError(RemoteError.Offline);
			}
			_status = error == null ? RemoteRequestStatus.Success : RemoteRequestStatus.Error;
		}

		public void Dispose() { }
	}

	/// <summary>A request whose answer is a sign-in.</summary>
	public class RemoteRequestAuth : RemoteRequest { }

	/// <summary>A request made in the signed-in session.</summary>
	public class RemoteRequestSecure : RemoteRequest { }

	public class Remote : GlobalSingleton<Remote>
	{
		public string remoteSessionToken;

		T Send<T>(string method, object body) where T : RemoteRequest, new()
		{
			// Round-tripping the body through JSON turns an anonymous object into JsonData that
			// takes new keys. For example, { token = "abc" } becomes token, session and version
			// "1.0.0". A body field named session or version would be overwritten.
			JsonData json = JsonMapper.ToObject(JsonMapper.ToJson(body));
			if (remoteSessionToken != null)
				json["session"] = remoteSessionToken;
			json["version"] = GameConfig.version;
			var request = new T();
			request.Post(method, json.ToJson());
			return request;
		}

		public RemoteRequestAuth NewGame(CreatureFaction faction) { return Send<RemoteRequestAuth>("new_game", new { faction = faction.ToString() }); }
		public RemoteRequestAuth LoginGuest(string token) { return Send<RemoteRequestAuth>("login_guest", new { token }); }

		public RemoteRequestAuth AuthenticateEmail(string email, string password, string oldSession)
		{
			return Send<RemoteRequestAuth>("login_email", new { email, password, prev_session = oldSession });
		}

		public RemoteRequestAuth RegisterEmail(string name, string email, string password)
		{
			return Send<RemoteRequestAuth>("register_email", new { name, email, password });
		}

		public RemoteRequestSecure GetClanMessages(long fromId, List<long> ids)
		{
			return Send<RemoteRequestSecure>("clan_messages", new { from = fromId, ids });
		}

		public RemoteRequestSecure PostClanMessage(string text, long maxId) { return Send<RemoteRequestSecure>("clan_post", new { text, from = maxId }); }
		public RemoteRequestSecure AskClanResources(long fromId) { return Send<RemoteRequestSecure>("clan_ask", new { from = fromId }); }
	}
}
