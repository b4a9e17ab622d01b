/*
 * Defines the account providers and the operation objects they return. GetRegisterProvider creates
 * one instance per id on first use, calls DoAwake on it and caches it; an unknown id caches null.
 * The base class answers every operation with an already finished failure or an empty result. The
 * guest provider overrides new game, login and continue. Its login coroutine sends the cached
 * guest token and runs Player.Login; when continuing a game, it then loads main or shows a lobby
 * error. Callers poll IsCompleted, then read IsSuccessful.
 */
using System.Collections;
using System.Collections.Generic;
using RalteNex;
using UnityEngine;

namespace BravelandOnline.Core
{
	public enum RegType { NewGame, Register, Guest }

	public struct FriendData
	{
		public bool isFemale;
	}

	public class MyFriends { }

	public class CityMan { }

	public class RegisterProviderOperation
	{
		public bool IsCompleted { get; set; }
		public bool IsSuccessful { get; set; }
	}

	public class RegisterProviderOperationFriends : RegisterProviderOperation
	{
		public FriendData[] data;
	}

	public class RegisterProviderOperationPhoto : RegisterProviderOperation
	{
		public string imageUrl;
		public string name;
	}

	/// <summary>
	/// A way to hold an account: 0 guest, 1 email, 2 VK. One lasting instance per id. An operation
	/// a provider does not offer ends at once, unsuccessfully.
	/// </summary>
	public abstract class RegisterProvider
	{
		/// <summary>
		/// Only id 1 is offered for selection, so GetCountAvailableProvider gives 1 and
		/// GetIdAvailableProvider(0) gives 1.
		/// </summary>
		static readonly int[] s_available = { 1 };
		/// <summary>
		/// Indexed directly by provider id, so only ids 0 to 2 have an icon; any other id throws.
		/// </summary>
		static readonly string[] s_icons = { "icon_guest", "icon_email", "icon_vk" };
		static readonly Dictionary<int, RegisterProvider> s_providers = new Dictionary<int, RegisterProvider>();

		public bool isInitialized;

		public static RegisterProvider GetRegisterProvider(int id)
		{
			if (!s_providers.TryGetValue(id, out RegisterProvider provider))
			{
				// Ids other than 0, 1 and 2 give null, and the null is cached too. Callers such as
				// Player reach the result through ?.
				provider = id == 0 ? new GuestRegisterProvider() : id == 1 ? new EmailRegisterProvider() : id == 2 ? new VKRegisterProvider() : null;
				// DoAwake runs once per id, at the first lookup.
				provider?.DoAwake();
				s_providers[id] = provider;
			}
			return provider;
		}

		public static int GetCountAvailableProvider() { return s_available.Length; }
		public static int GetIdAvailableProvider(int i) { return s_available[i]; }
		public static string GetIcon(int id) { return s_icons[id]; }

		protected virtual RegisterProviderOperation Unavailable()
		{
			return new RegisterProviderOperation { IsCompleted = true, IsSuccessful = false };
		}

		public virtual string trackingCode { get { return ""; } }
		public virtual void DoAwake() { isInitialized = true; }
		public virtual RegisterProviderOperation NewGame(MonoBehaviour mono) { return Unavailable(); }
		public virtual RegisterProviderOperation Login(MonoBehaviour host, string oldSession = null) { return Unavailable(); }
		public virtual RegisterProviderOperation Register(MonoBehaviour mono, RegType type) { return Unavailable(); }
		public virtual RegisterProviderOperation Authenticate(MonoBehaviour mono, RegType type) { return Unavailable(); }
		public virtual RegisterProviderOperation BeforeContinueGame(MonoBehaviour mono) { return Unavailable(); }
		public virtual RegisterProviderOperation ContinueGame(MonoBehaviour mono) { return Unavailable(); }
		/// <summary>
		/// These two report completion with IsSuccessful false and no data or photo, rather than
		/// going through Unavailable.
		/// </summary>
		public virtual RegisterProviderOperationFriends GetInvitees() { return new RegisterProviderOperationFriends { IsCompleted = true }; }
		public virtual RegisterProviderOperation GetAppUsersFriends(List<MyFriends> friends, MonoBehaviour host) { return Unavailable(); }
		public virtual RegisterProviderOperationPhoto GetPhotoUser(MonoBehaviour mono) { return new RegisterProviderOperationPhoto { IsCompleted = true }; }
		public virtual RegisterProviderOperation JoinGameGroup() { return Unavailable(); }
		public virtual RegisterProviderOperation JoinPlatformGroup() { return Unavailable(); }
		public virtual void InviteFriends(CityMan man) { }
		public virtual void Disconnect(bool notify) { }
		public virtual void RegistrationUpdated(int oldType, int newType, PlayerCache cache) { }
		protected virtual void WantToRegister() { }

		/// <summary>Shows the provider on a profile button; a tap closes the popup and asks to register.</summary>
		public virtual void ConfigureButton(PPButtonBase b, PPTextMesh register, PPTextMesh profile, PPSprite icon, Popup popup)
		{
			b.Tap = button =>
			{
				// Unity's boolean test on an object is false for both null and destroyed objects,
				// so a button without a popup still works.
				if (popup)
					popup.Close();
				WantToRegister();
			};
		}
	}

	/// <summary>Provider 0: the guest's account lives on the server under the token the new game gave.</summary>
	public class GuestRegisterProvider : RegisterProvider
	{
		public override string trackingCode { get { return "guest"; } }

		/// <summary>
		/// Succeeds at once without a request; the guest's token comes from elsewhere.
		/// </summary>
		public override RegisterProviderOperation NewGame(MonoBehaviour mono)
		{
			return new RegisterProviderOperation { IsCompleted = true, IsSuccessful = true };
		}

		/// <summary>
		/// The old session is ignored; a guest signs in with the remote token kept in the cache.
		/// The coroutine runs on host, so it stops if host is destroyed.
		/// </summary>
		public override RegisterProviderOperation Login(MonoBehaviour host, string oldSession = null)
		{
			var operation = new RegisterProviderOperation();
			host.StartCoroutine(LoginCoroutine(operation, false));
			return operation;
		}

		public override RegisterProviderOperation ContinueGame(MonoBehaviour mono)
		{
			var operation = new RegisterProviderOperation();
			mono.StartCoroutine(LoginCoroutine(operation, true));
			return operation;
		}

		/// <summary>
		/// play separates continuing a game, which then changes scene or shows an error, from an
		/// automatic login, which only reports its result.
		/// </summary>
		IEnumerator LoginCoroutine(RegisterProviderOperation operation, bool play)
		{
			using (RemoteRequestAuth request = Remote.current.LoginGuest(Player.current.cache.remoteToken))
			{
				IPlayerLoginOperation login = Player.current.Login(request);
				while (login.MoveNext())
					yield return login.Current;
				operation.IsSuccessful = login.Result == PlayerLoginResult.Success;
			}
			// IsCompleted is set only after IsSuccessful and after the request is disposed, so a
			// caller polling completion never reads a stale success.
			operation.IsCompleted = true;
			if (play && operation.IsSuccessful)
				Loader.LoadLevel("main");
			else if (play)
				LobbyScreen.ShowError(LobbyScreen.ErrorCantContinue);
		}
	}
}
