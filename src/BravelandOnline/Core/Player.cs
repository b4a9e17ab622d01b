/*
 * Holds the signed-in player and writes its data to disk. Login wraps a coroutine in an operation
 * that callers step through MoveNext. The coroutine waits for a sign-in request and turns an error
 * into Failed or UpdateRequired. Otherwise it tells the old provider when the account type
 * changed, stores the session, id, name and email, and writes the cache before reporting Success.
 * Logout and StartNewGame reset progress and delete or write the JSON files that SaveManager keeps
 * under the persistent data path. SaveManager writes synchronously, so its result is always
 * already complete.
 */
using System.Collections;
using System.IO;
using LitJson;
using RalteNex;
using UnityEngine;

namespace BravelandOnline.Core
{
	public enum PlayerLoginResult { Success, Failed, UpdateRequired }

	/// <summary>What Logout removes besides the session: the game's progress, and with it the cache.</summary>
	public enum RemoveMode { None, SaveDelete, SaveCacheDelete }

	public interface IPlayerLoginOperation : IEnumerator
	{
		PlayerLoginResult Result { get; }
	}

	public interface ISaveManagerResult
	{
		bool IsCompleted { get; }
	}

	public class ClansCache
	{
		public float[] chatTimeouts = { 5f, 10f, 30f, 60f };
		public float chatMessagesPeriod = 60f;
		public int chatMessagesPerPeriod = 3;
		public long maxIdMessages;
		public long lastIdMessages;
	}

	/// <summary>What is kept between runs; lastSession is offered at the next automatic login.</summary>
	public class PlayerCache
	{
		public string name;
		public int registerType;
		public string remoteToken;
		public string remoteEmail;
		public string encryptedPassword;
		public string lastSession;
		public ClansCache clans = new ClansCache();
	}

	public class Player : GlobalSingleton<Player>
	{
		public bool isLoaded;
		public PlayerCache cache = new PlayerCache();
		public int level = 1;
		public long userId;
		public long lastReadTextMessageId;
		public bool isRaidbossHost;

		/// <summary>
		/// The token is set by a successful login and cleared by Logout.
		/// </summary>
		public bool isOnline { get { return !string.IsNullOrEmpty(Remote.current.remoteSessionToken); } }
		public MonoBehaviour hostBehaviour { get { return this; } }

		/// <summary>
		/// Result starts at Success, the enum's first value, until the coroutine sets it. Read it
		/// only after MoveNext has returned false.
		/// </summary>
		class LoginOperation : IPlayerLoginOperation
		{
			public IEnumerator routine;
			public PlayerLoginResult Result { get; set; }
			public object Current { get { return routine.Current; } }
			public bool MoveNext() { return routine.MoveNext(); }
			public void Reset() { }
		}

		/// <summary>Waits for a sign-in request and takes the session and the account from its answer.</summary>
		public IPlayerLoginOperation Login(RemoteRequestAuth request)
		{
			var operation = new LoginOperation();
			operation.routine = LoginCoroutine(request, operation);
			return operation;
		}

		IEnumerator LoginCoroutine(RemoteRequestAuth request, LoginOperation operation)
		{
			while (request.status == RemoteRequestStatus.Working)
				yield return null;
			if (request.error != null)
			{
				// Only "version_conflict" asks for an update; every other code, offline included,
				// is a plain failure.
				operation.Result = request.error.code == "version_conflict" ? PlayerLoginResult.UpdateRequired : PlayerLoginResult.Failed;
				yield break;
			}
			JObject result = request.result;
			int type = result.Int("registerType");
			// A guest (0) signing in to an email account (1) calls provider 0's
			// RegistrationUpdated(0, 1, cache) before the cache records type 1.
			if (type != cache.registerType)
			{
				RegisterProvider.GetRegisterProvider(cache.registerType)?.RegistrationUpdated(cache.registerType, type, cache);
				cache.registerType = type;
			}
			// The same session both signs later requests and is kept as lastSession for the next
			// automatic login.
			Remote.current.remoteSessionToken = cache.lastSession = result.String("session");
			userId = result.Long("id");
			cache.name = result.String("name");
			// The stored email is kept when the answer has none, as for a guest.
			cache.remoteEmail = result.String("email") ?? cache.remoteEmail;
			ISaveManagerResult save = SaveManager.current.SaveCache(this);
			while (!save.IsCompleted)
				yield return null;
			operation.Result = PlayerLoginResult.Success;
		}

		/// <summary>
		/// The session is always dropped. SaveDelete also removes save.json and resets the level.
		/// SaveCacheDelete does that too, then disconnects the provider and wipes the cache. The
		/// disconnect comes before the cache is replaced because the provider id is read from the
		/// old cache.
		/// </summary>
		public IEnumerator Logout(RemoveMode mode)
		{
			Remote.current.remoteSessionToken = null;
			if (mode != RemoveMode.None)
			{
				level = 1;
				SaveManager.current.Delete(SaveManager.SaveFile);
			}
			if (mode == RemoveMode.SaveCacheDelete)
			{
				RegisterProvider.GetRegisterProvider(cache.registerType)?.Disconnect(true);
				cache = new PlayerCache();
				SaveManager.current.Delete(SaveManager.CacheFile);
			}
			yield break;
		}

		/// <summary>The local part of a new game: fresh progress, saved.</summary>
		public IEnumerator StartNewGame(CreatureFaction faction)
		{
			level = 1;
			// Writes an object such as level 1 with faction "Knights"; LoaderScreen reads "level"
			// back, with 1 as the default.
			SaveManager.current.Write(SaveManager.SaveFile, new { level, faction = faction.ToString() });
			yield break;
		}
	}

	/// <summary>The cache and the game's progress as JSON files under Application.persistentDataPath.</summary>
	public class SaveManager : ISaveManagerResult
	{
		public const string CacheFile = "cache.json", SaveFile = "save.json";
		public static readonly SaveManager current = new SaveManager();
		public bool IsCompleted { get { return true; } }

		static string PathOf(string file) { return Path.Combine(Application.persistentDataPath, file); }

		public ISaveManagerResult SaveCache(Player player) { return Write(CacheFile, player.cache); }

		public ISaveManagerResult Write(string file, object value)
		{
			// Creating the folder first lets the first write into a fresh data path succeed; an
			// existing folder is left as it is.
			Directory.CreateDirectory(Application.persistentDataPath);
			File.WriteAllText(PathOf(file), JsonMapper.ToJson(value));
			return this;
		}

		/// <summary>
		/// A missing file gives null, which the loader takes as no cache or no saved progress.
		/// </summary>
		public string Read(string file) { return File.Exists(PathOf(file)) ? File.ReadAllText(PathOf(file)) : null; }
		public void Delete(string file) { File.Delete(PathOf(file)); }
	}
}
