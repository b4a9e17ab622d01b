using System.IO;
using BravelandOnline;
using BravelandOnline.Core;
using RalteNex;
using UnityEngine;
using Xunit;

public class LobbyTests : GameTest
{
	[Fact]
	public void GuestPlaysANewGameAndGetsAToken()
	{
		Scene("lobby");
		Tap("playAsGuest");
		Scene("license_game");
		Tap("piratesButton");
		// The academy button shows disabled while the new game starts. Afterwards the token is
		// saved to cache.json and the chosen faction to save.json.
		Assert.Contains("academyButton [button, disabled]", host.Look());
		Scene("comics_start");
		Assert.Equal(0, Cache.registerType);
		Assert.False(string.IsNullOrEmpty(Cache.remoteToken));
		Assert.Contains(Cache.remoteToken, File.ReadAllText(Path.Combine(data, "cache.json")));
		Assert.Contains("Pirates", File.ReadAllText(Path.Combine(data, "save.json")));
	}

	[Theory]
	[InlineData(false, "out of date")]
	[InlineData(true, "Could not start a new game")]
	public void NewGameRefusedByTheServerShowsItsAlertAndGoesBack(bool offline, string alert)
	{
		Scene("lobby");
		// Version 2.0.0 is refused with the out-of-date alert; with the server stopped, the
		// generic new-game alert shows instead. Either way, OK leads back to the first panel.
		host.server.requiredVersion = "2.0.0";
		if (offline)
			host.server.Stop();
		Tap("playAsGuest");
		Scene("license_game");
		Tap("knightsButton");
		See(alert);
		Tap("okButton");
		Scene("lobby");
		See("panel1");
	}

	[Fact]
	public void ReturningGuestIsSignedInWithItsToken()
	{
		NewGuest();
		Restart();
		Scene("lobby");
		See("panel2");
		Assert.True(Player.current.isOnline);
		Tap("play");
		Scene("main");
	}

	[Fact]
	public void OfflineGuestSeesItselfInRedAndMayTryToContinue()
	{
		NewGuest();
		host.server.Stop();
		Restart();
		Scene("lobby");
		See("nameText: Guest");
		// Offline, the name is drawn in the negative colour. Continuing fails with an alert, and
		// the button can still be tapped after OK.
		Assert.Equal(CommonUI.current.negativeColor, host.Find<PPTextMesh>("nameText").color);
		Tap("continuee");
		See("Could not continue");
		Tap("okButton");
		Tap("continuee");
	}

	[Fact]
	public void GuestLogoutAsksTwiceWithTheLevelThenRemovesEverything()
	{
		NewGuest();
		Restart();
		Scene("lobby");
		Tap("logout");
		// Both prompts name the level. After them the save and cache files are both deleted.
		See("at level 1");
		Tap("yesButton");
		See("level 1 progress will be gone");
		Tap("yesButton");
		Scene("lobby");
		See("panel1");
		Assert.False(File.Exists(Path.Combine(data, "save.json")));
		Assert.False(File.Exists(Path.Combine(data, "cache.json")));
	}

	[Theory]
	[InlineData(LobbyScreen.ErrorUpdateRequired, "Please update the game")]
	[InlineData(LobbyScreen.ErrorCantLogin, "Could not enter the game")]
	[InlineData("no_such_code", "Could not connect")]
	public void LogoutWithAnErrorLogsOutAndShowsIt(string code, string alert)
	{
		NewGuest();
		// An unknown code falls back to the generic connection alert. In each case the player is
		// logged out and the save is removed.
		LobbyScreen.Logout(RemoveMode.None, code);
		Scene("lobby");
		See(alert);
		Assert.False(Player.current.isOnline);
		Assert.False(File.Exists(Path.Combine(data, "save.json")));
	}

	[Fact]
	public void PreviousSessionErrorKeepsTheSessionAndAsksToContinue()
	{
		NewGuest();
		// This code keeps the session, so answering yes goes straight to main.
		LobbyScreen.Logout(RemoveMode.None, LobbyScreen.ErrorPreviousSession);
		Scene("lobby");
		See("used on another device");
		Tap("yesButton");
		Scene("main");
	}

	[Theory]
	[InlineData("yesButton", true)]
	[InlineData("noButton", false)]
	[InlineData("closeButton", false)]
	[InlineData(null, false)]
	public void NewResolutionStaysOnlyWhenConfirmed(string answer, bool kept)
	{
		// Apply sets a width 100 above the current one and asks for confirmation at the next
		// start. Only yes keeps the new width. No, close, or leaving the prompt unanswered restore
		// the old width.
		int before = UnityEngine.Screen.width;
		ChangeResolutionScreen.Apply(before + 100, 600);
		Restart();
		See("Keep the new screen settings?");
		if (answer != null)
			Tap(answer);
		Assert.True(host.Until(() => !ChangeResolutionScreen.shouldConfirm));
		Assert.Equal(kept ? before + 100 : before, UnityEngine.Screen.width);
	}

	[Fact]
	public void RegistrationChoiceOffersEachProviderAndClosingPicksNone()
	{
		Scene("lobby");
		Tap("playAsVK");
		See("email [button]");
		// Closing the choice leaves no popup open. Picking the email entry opens the profile
		// popup.
		Tap("closeButton");
		Assert.True(host.Until(() => PopupBase.popupsCount == 0));
		Tap("playAsVK");
		Tap("email");
		See("RegisterUserProfilePopup");
	}

	[Fact]
	public void OnlineGuestAskedToJoinTheGroupGoesToVk()
	{
		NewGuest();
		// The join-group flag set before the restart ends in the VK alert and is then cleared.
		// After the next restart the registration offer shows the choice and is cleared too.
		LobbyScreen.sJoinGroup = true;
		LobbyScreen.sOfferRegistration = true;
		Restart();
		See("Could not sign in with VK");
		Assert.False(LobbyScreen.sJoinGroup);
		Tap("okButton");
		Restart();
		See("email [button]");
		Assert.False(LobbyScreen.sOfferRegistration);
	}
}
