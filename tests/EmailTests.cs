using System;
using System.Collections.Generic;
using System.IO;
using BravelandOnline;
using BravelandOnline.Core;
using RalteNex;
using UnityEngine;
using Xunit;

public class EmailTests : GameTest
{
	/// <summary>
	/// Registering through this provider sets registerType to 1.
	/// </summary>
	static RegisterProvider Email { get { return RegisterProvider.GetRegisterProvider(1); } }

	[Fact]
	public void OnlineGuestRegistersItsAccountWithAnEmail()
	{
		NewGuest();
		Restart();
		Tap("register");
		// The id is read before registering, to check that the guest's account is kept rather than
		// replaced.
		long guest = Player.current.userId;
		Register("Rowan", "rowan@example.com", "secret");
		Scene("main");
		Assert.Equal(guest, Player.current.userId);
		Assert.Equal(1, Cache.registerType);
		Assert.Equal("rowan@example.com", Cache.remoteEmail);
		Assert.Contains("\"Rowan\"", File.ReadAllText(Path.Combine(data, "cache.json")));
	}

	[Fact]
	public void NewPlayerMakesAnEmailAccount()
	{
		Scene("lobby");
		// playAsVK opens the registration choice, where the email entry is then picked.
		Tap("playAsVK");
		Register("Rowan", "rowan@example.com", "secret");
		Scene("main");
		Assert.Equal("Rowan", Cache.name);
		Assert.Equal(1, Cache.registerType);
	}

	[Fact]
	public void RegistrationTellsAnEmptyFieldAndATakenEmailOnThePopup()
	{
		Scene("lobby");
		Tap("playAsVK");
		var taken = Remote.current.RegisterEmail("Ash", "ash@example.com", "pw");
		Assert.True(host.Until(() => taken.status == RemoteRequestStatus.Success));
		// An empty email is refused on the popup. After the taken-email alert the player is still
		// offline, and cancelling leaves guest play open.
		Register("Rowan", "", "secret");
		See("Please fill in every field");
		Type("emailField", "ash@example.com");
		Tap("registerButton");
		See("already registered");
		Assert.False(Player.current.isOnline);
		Tap("cancelButton");
		Tap("playAsGuest");
	}

	[Fact]
	public void CheckModeRegistersTheEmailWithTheNewGame()
	{
		Scene("lobby");
		// With RegType.NewGame the popup only checks the fields. The email is registered when the
		// new game starts after a faction is picked, and after a restart the lobby shows the
		// registered name.
		Email.Authenticate(LobbyScreen.current, RegType.NewGame);
		Type("nameField", "Rowan");
		Type("emailField", "rowan@example.com");
		Type("passwordField", "secret");
		Tap("registerButton");
		Scene("license_game");
		Tap("knightsButton");
		See("Registration complete");
		Tap("okButton");
		Scene("comics_start");
		Restart();
		See("nameText: Rowan");
	}

	[Fact]
	public void CheckModeTellsWhenTheEmailCantBeRegistered()
	{
		Scene("lobby");
		Email.Authenticate(LobbyScreen.current, RegType.NewGame);
		// The empty name is refused first. Later, with the server requiring version 0, the
		// registration at the faction tap fails with the out-of-date alert.
		Type("nameField", "");
		Type("emailField", "rowan@example.com");
		Type("passwordField", "secret");
		Tap("registerButton");
		See("Please fill in every field");
		Type("nameField", "Rowan");
		Tap("registerButton");
		Scene("license_game");
		host.server.requiredVersion = "0";
		Tap("knightsButton");
		See("out of date");
	}

	/// <summary>An email player with no session and no saved password: the sign-in popup on the lobby.</summary>
	void SignedOutEmailPlayer()
	{
		Scene("lobby");
		Tap("playAsVK");
		Register("Rowan", "rowan@example.com", "secret");
		Scene("main");
		// The restart drops the session. With no saved password, the sign-in popup opens with the
		// email already filled in.
		Restart();
		See("emailField [input: rowan@example.com]");
	}

	[Fact]
	public void SignInKeepsThePasswordEncryptedAndSignsInAgainAtStart()
	{
		SignedOutEmailPlayer();
		// A wrong password shows the alert and leaves the player offline. The player can then
		// continue to the popup again and retry.
		Type("passwordField", "wrong");
		Tap("loginButton");
		See("Could not enter the game");
		Assert.False(Player.current.isOnline);
		Tap("okButton");
		host.Wait(0.5f);
		Tap("continuee");
		Type("passwordField", "secret");
		Tap("loginButton");
		Scene("main");
		// A good sign-in stores a salt and a password that differs from its plain text. The next
		// start signs in with them and shows no login button.
		Assert.True(PlatformExtrasManager.current.HasSalt());
		Assert.NotEqual("secret", Cache.encryptedPassword);
		Restart();
		Scene("lobby");
		See("nameText: Rowan");
		Assert.True(Player.current.isOnline);
		Assert.DoesNotContain("loginButton", host.Look());
	}

	[Fact]
	public void AuthenticateSignsInOrCancels()
	{
		SignedOutEmailPlayer();
		Tap("cancelButton");
		// Called with RegType.Guest, the popup offers sign-in only, with no register button. The
		// returned operation succeeds once the player reaches main.
		var operation = Email.Authenticate(LobbyScreen.current, RegType.Guest);
		Assert.DoesNotContain("registerButton", host.Look());
		Type("emailField", "rowan@example.com");
		Type("passwordField", "secret");
		Tap("loginButton");
		Scene("main");
		Assert.True(operation.IsSuccessful);
	}

	/// <summary>
	/// Leaves a signed-in email player with a salt and an encrypted password saved, ready for a
	/// restart.
	/// </summary>
	void SavedPassword()
	{
		SignedOutEmailPlayer();
		Type("passwordField", "secret");
		Tap("loginButton");
		Scene("main");
	}

	[Fact]
	public void AnotherDeviceSinceAsksBeforeSigningInAgain()
	{
		SavedPassword();
		// Signing in elsewhere with the same details makes the saved session stale. At the next
		// start the game asks first, and the player stays offline until yes.
		var other = Remote.current.AuthenticateEmail("rowan@example.com", "secret", null);
		Assert.True(host.Until(() => other.status != RemoteRequestStatus.Working));
		Restart();
		See("used on another device");
		Assert.False(Player.current.isOnline);
		Tap("yesButton");
		Scene("main");
		Assert.True(Player.current.isOnline);
	}

	[Fact]
	public void RejectedPasswordIsForgotten()
	{
		SavedPassword();
		Restart(new GameServer.Server());
		See("loginButton");
		Assert.Null(Cache.encryptedPassword);
	}

	[Fact]
	public void PasswordThatNoLongerDecryptsDoesNotSignIn()
	{
		SavedPassword();
		// With the salt swapped the stored password no longer decrypts, so the start shows the
		// login button and stays offline.
		PlatformExtrasManager.current.SaveSalt("ANOTHERSALT");
		Restart();
		See("loginButton");
		Assert.False(Player.current.isOnline);
	}

	[Fact]
	public void EmailLogoutAsksOnceAndForgetsTheSalt()
	{
		SavedPassword();
		Restart();
		// Logout asks once, then returns to the first panel with the salt removed.
		Tap("contLogout");
		See("Stop playing as Rowan?");
		Tap("yesButton");
		See("panel1");
		Assert.False(PlatformExtrasManager.current.HasSalt());
		var cache = new PlayerCache { remoteEmail = "a@b.c", encryptedPassword = "x" };
		// Called with 1, 1, RegistrationUpdated leaves the email in place. Called with 1, 0, it
		// clears both the email and the encrypted password.
		Email.RegistrationUpdated(1, 1, cache);
		Assert.Equal("a@b.c", cache.remoteEmail);
		Email.RegistrationUpdated(1, 0, cache);
		Assert.Null(cache.remoteEmail);
		Assert.Null(cache.encryptedPassword);
	}

	[Fact]
	public void OtherCallsOfTheProvider()
	{
		Scene("lobby");
		var log = new StringWriter();
		// Standard output is captured because the stub's Application.OpenURL only logs "open" and
		// the URL. The links opened are read from it.
		Console.SetOut(log);
		Email.InviteFriends(new CityMan());
		See("Invite your friends");
		Tap("yesButton");
		// The invite link carries the player's user id, URL-encoded after utm_source.
		Assert.Contains("utm_source%3d" + Player.current.userId, log.ToString());
		// The Russian and English locales each open their own group page, and the platform group
		// is a third link.
		Localization.currentLocale = SystemLanguage.Russian;
		Assert.True(Email.JoinGameGroup().IsSuccessful);
		Localization.currentLocale = SystemLanguage.English;
		Assert.True(Email.JoinGameGroup().IsSuccessful);
		Assert.True(Email.JoinPlatformGroup().IsSuccessful);
		Assert.Contains("open https://vk.com/example_game_group", log.ToString());
		Assert.Contains("open https://www.facebook.com/examplegamepage", log.ToString());
		Assert.Contains("open https://vk.com/vkgames", log.ToString());

		var button = new GameObject("b").AddComponent<PPSpriteButton>();
		var register = new GameObject("r").AddComponent<PPTextMesh>();
		var profile = new GameObject("p").AddComponent<PPTextMesh>();
		var icon = new GameObject("i").AddComponent<PPSprite>();
		profile.opacity = 0f;
		// Starting with the profile text hidden, ConfigureButton shows the profile line, hides the
		// register line and sets the email icon. Tapping the button leaves the lobby in place.
		Email.ConfigureButton(button, register, profile, icon, null);
		Assert.Equal((0f, 1f, "icon_email"), (register.opacity, profile.opacity, icon.sprite));
		button.OnTap();
		Scene("lobby");

		var invitees = Email.GetInvitees();
		// The invitees come back as two friends, the first one female. The app-friends request and
		// the photo request both end unsuccessfully.
		Assert.Equal(new[] { true, false }, Array.ConvertAll(invitees.data, f => f.isFemale));
		Assert.False(Email.GetAppUsersFriends(new List<MyFriends>(), LobbyScreen.current).IsSuccessful);
		var photo = Email.GetPhotoUser(LobbyScreen.current);
		Assert.True(photo.IsCompleted && !photo.IsSuccessful);
	}
}
