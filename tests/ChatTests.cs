using System.IO;
using System.Linq;
using System.Reflection;
using BravelandOnline.Core;
using LitJson;
using RalteNex;
using UnityEngine;
using Xunit;

public class ChatTests : GameTest
{
	/// <summary>
	/// Set by OpenChat, or by a test that finds the popup itself; Rows and Field read through it,
	/// so it must be set before either is called.
	/// </summary>
	ClansPopupChat chat;

	/// <summary>A returning guest on "main" opens the chat and waits for its rows.</summary>
	void OpenChat()
	{
		NewGuest();
		Restart();
		Tap("play");
		Scene("main");
		// These are the refresh waits the tests count on: waiting 31 seconds passes the first one.
		// They are set before the chat opens.
		Cache.clans.chatTimeouts = new[] { 30f, 60f, 120f };
		Tap("clans");
		chat = host.Find<ClansPopupChat>("ClansPopupChat(Clone)");
		// Seven rows is the server's seed. Passing host.Look() as the message prints the screen if
		// the wait runs out.
		Assert.True(host.Until(() => Rows().Length == 7), host.Look());
	}

	ClansPopupChatMessageBase[] Rows() { return chat.messagesContainer.GetComponentsInChildren<ClansPopupChatMessageBase>(); }
	/// <summary>
	/// The append is made under a lock on the list itself, so it cannot overlap other code that
	/// locks the same list.
	/// </summary>
	void Add(string json) { lock (host.server.clan) host.server.clan.Add(JsonMapper.ToObject(json)); }
	/// <summary>
	/// Reads a private instance field by name. If the field is renamed, GetField returns null and
	/// the call throws.
	/// </summary>
	object Field(string name) { return typeof(ClansPopupChat).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(chat); }

	[Fact]
	public void OpeningShowsTheSeedNewestFirstAndMarksItRead()
	{
		int read = 0;
		System.Action<Player> onRead = p => read++;
		// The handler is subscribed before the chat opens, so the read event of the first load is
		// counted. The event is static, so it is unsubscribed once the rows show, to keep the
		// handler from outliving this test.
		ClansPopupChat.s_onReadMessages.fired += onRead;
		NewGuest();
		Restart();
		Tap("play");
		Tap("clans");
		// The loading text shows while the first fetch is pending, and it must be gone by the end.
		Assert.Contains("Getting the clan", host.Look());
		chat = host.Find<ClansPopupChat>("ClansPopupChat(Clone)");
		Assert.True(host.Until(() => Rows().Length == 7));
		ClansPopupChat.s_onReadMessages.fired -= onRead;
		// Rows show newest first: the seed ids 1 to 7 appear as 7 down to 1.
		Assert.Equal(new long[] { 7, 6, 5, 4, 3, 2, 1 }, Rows().Select(r => r.id));
		// Both the highest id seen and the last read id reach 7, and the read mark is also written
		// to cache.json.
		Assert.Equal((7L, 7L), (Cache.clans.maxIdMessages, Cache.clans.lastIdMessages));
		Assert.Contains("\"lastIdMessages\":7", File.ReadAllText(Path.Combine(data, "cache.json")));
		Assert.True(read > 0);
		// Loading is over once refreshIcon is null; by then the message panel is fully opaque.
		Assert.True(host.Until(() => chat.refreshIcon == null));
		Assert.Equal(1f, chat.messagesPanel.alpha);
		Assert.DoesNotContain("Getting the clan", host.Look());
	}

	[Fact]
	public void WithNoServerTheChatSaysSoAndCloses()
	{
		NewGuest();
		Restart();
		Tap("play");
		// The server stops after the sign-in. Only the chat's fetch fails, so the alert shows and
		// no popup is left open.
		host.server.Stop();
		Tap("clans");
		See("No connection to the server");
		Assert.Null(host.Find<ClansPopupChat>("ClansPopupChat(Clone)"));
	}

	[Fact]
	public void RefreshBringsNewRowsUpdatesListedOnesAndBacksOff()
	{
		OpenChat();
		// Both changes reach the popup with the refresh after the 30-second wait: a new message 8,
		// and a new amount on the seed row at index 2, which is id 3.
		Add("{\"id\":8,\"type\":0,\"author\":\"Mira\",\"body\":\"later\"}");
		host.server.clan[2]["currentAmount"] = 45;
		host.Wait(31f);
		Assert.True(host.Until(() => Rows().Length == 8));
		Assert.Contains("45/50", Rows().Single(r => r.id == 3).text.text);

		// While the server requires a version other than the game's 1.0.0, each refresh fails and
		// _timeoutIndex climbs to 2, the last of the three waits. Once requests work again it
		// returns to 0.
		host.server.requiredVersion = "0";
		Assert.True(host.Until(() => (int)Field("_timeoutIndex") == 2, 20));
		host.server.requiredVersion = "1.0.0";
		Assert.True(host.Until(() => (int)Field("_timeoutIndex") == 0, 20));

		Add("{\"id\":9,\"type\":0,\"author\":\"Mira\",\"body\":\"back\"}");
		// Resuming from pause refreshes at once: row 9 must show within 5 seconds of clock time,
		// not after the backed-off wait.
		float resumed = Time.realtimeSinceStartup;
		Engine.Broadcast("OnApplicationPause", false);
		Assert.True(host.Until(() => Rows().Length == 9));
		Assert.True(Time.realtimeSinceStartup - resumed < 5f);
	}

	[Fact]
	public void SendPostsTrimmedTextAndKeepsItWhenThePostFails()
	{
		OpenChat();
		host.Wait(61f);
		// A send takes two taps: the first opens the input area and the second posts. Posting only
		// spaces adds nothing, so one second later there are still seven rows.
		Tap("chatButton");
		Type("inputField", "   ");
		Tap("chatButton");
		host.Wait(1f);
		Assert.Equal(7, Rows().Length);
		Type("inputField", "hello clan");
		Tap("chatButton");
		Assert.True(host.Until(() => Rows().Length == 8));
		// The posted row goes on top, prefixed with the guest's name. The input area then closes
		// and the field is cleared.
		Assert.Equal("Guest1: hello clan", Rows()[0].text.text);
		Assert.True(host.Until(() => !chat.inputArea.activeSelf));
		Assert.Equal("", chat.inputField.text);

		Tap("chatButton");
		Type("inputField", "lost");
		// With the server refusing, the post fails. The input background changes colour, the field
		// becomes usable again with its text kept, and the area stays open until a tap outside.
		host.server.requiredVersion = "0";
		Color original = chat.inputBackground.color;
		Tap("chatButton");
		Assert.True(host.Until(() => !chat.inputBackground.color.Equals(original)));
		Assert.True(host.Until(() => chat.inputField.interactable));
		Assert.Equal("lost", chat.inputField.text);
		Assert.True(chat.inputArea.activeSelf);
		Tap("outside");
		Assert.False(chat.inputArea.activeSelf);
		Tap("closeButton");
		Assert.True(host.Until(() => host.Find<ClansPopupChat>("ClansPopupChat(Clone)") == null));
	}

	[Fact]
	public void SendsOverTheRateLimitWait()
	{
		OpenChat();
		host.Wait(61f);
		// Each send is two taps. The first three posts show at once, taking the count from 8 to
		// 10. The fourth is held back: it is still missing 10 seconds later and shows only within
		// the following longer wait.
		for (int i = 1; i <= 4; i++)
		{
			Tap("chatButton");
			Type("inputField", "message " + i);
			Tap("chatButton");
			if (i < 4)
				Assert.True(host.Until(() => Rows().Length == 7 + i));
		}
		host.Wait(10f);
		Assert.Equal(10, Rows().Length);
		Assert.True(host.Until(() => Rows().Length == 11, 20));
	}

	[Fact]
	public void AskingForResourcesPutsTheRequestOnTop()
	{
		OpenChat();
		Tap("resourcesButton");
		// The request popup is tied to the newest row, id 7.
		Assert.Equal(7, host.Find<ClansAskResourcesPopup>("askResourcesPopupPrototype(Clone)").fromMessageId);
		Tap("askButton");
		Assert.True(host.Until(() => Rows().Length == 8));
		Assert.StartsWith("Guest1 asks for gold", Rows()[0].text.text);
		// After asking, the button shows its clock icon in place of the resource icon.
		Assert.Equal((1f, 0f), (chat.resourcesButtonIconClock.opacity, chat.resourcesButtonIconRes.opacity));
	}

	[Fact]
	public void DuelStartsAClanDuelMatching()
	{
		OpenChat();
		Tap("duelsButton");
		// A confirmation warns about the lowered leadership. After yes, the duel popup shows
		// neither leadership trim object.
		See("leadership will be lowered");
		Tap("yesButton");
		var duel = host.Find<DuelStartPopup>("duelStartPopupPrototype(Clone)");
		Assert.False(duel.trimLeadershipObject.activeSelf || duel.trimLeadershipCommentObject.activeSelf);
		Tap("startButton");
		DuelsMatching matching = host.Find<PvpMatchingPopup>("PvpMatchingPopup(Clone)").matching;
		Assert.True(matching.isClan && matching.isDuel && !matching.isRaidboss);
	}

	[Fact]
	public void RaidbossStartMakesThePlayerTheHost()
	{
		OpenChat();
		// A raid message of type 4 with battleStart set is added before the raid boss button is
		// tapped. Starting then makes the player the host, passes the popup's army to the
		// matching, and switches the button to its cooldown icon.
		Add("{\"id\":8,\"type\":4,\"author\":\"Mira\",\"level\":3,\"battleStart\":true}");
		Tap("raidbossButton");
		var raid = host.Find<RaidbossBattleStartPopup>("raidbossBattleStartPopupPrototype(Clone)");
		Tap("startButton");
		Assert.True(Player.current.isRaidbossHost);
		DuelsMatching matching = host.Find<PvpMatchingPopup>("PvpMatchingPopup(Clone)").matching;
		Assert.True(matching.isRaidboss && !matching.isDuel);
		Assert.Equal(raid.army, matching.army);
		Assert.True(host.Until(() => chat.raidbossCooldownIcon.opacity == 1f && chat.raidbossButtonIconsOpacity.opacity == 0f));
	}

	[Fact]
	public void ImportSkipsBadEntriesSortsOwnRequestsFirstAndShowsRaidsByPayload()
	{
		OpenChat();
		long me = Player.current.userId;
		// Three of the nine added entries are dropped: the one with id 0, the one with an empty
		// body and the one of type 6. That leaves 7 + 6 = 13 rows.
		Add("{\"id\":0,\"type\":0,\"author\":\"Mira\",\"body\":\"no id\"}");
		Add("{\"id\":20,\"type\":0,\"author\":\"Mira\",\"body\":\"\"}");
		Add("{\"id\":21,\"type\":6,\"author\":\"Mira\"}");
		Add("{\"id\":22,\"type\":4,\"author\":\"Ann\",\"level\":\"4\",\"enemy\":\"Ogre\",\"army\":[\"a\",\"b\"]}");
		Add("{\"id\":23,\"type\":4,\"author\":\"Ben\",\"enemy\":\"Ogre\",\"isOver\":true,\"win\":true}");
		Add("{\"id\":24,\"type\":4,\"author\":\"Cid\",\"enemy\":\"Ogre\",\"battleStart\":true}");
		Add("{\"id\":25,\"type\":4,\"author\":\"Dan\",\"enemy\":\"Ogre\"}");
		Add("{\"id\":26,\"type\":2,\"author\":\"Guest1\",\"resourceId\":\"gold\",\"owner\":" + me + "}");
		Add("{\"id\":27,\"type\":0,\"author\":\"Mira\",\"body\":\"newest\"}");
		host.Wait(31f);
		Assert.True(host.Until(() => Rows().Length == 7 + 6));
		// The guest's own resource request (id 26, whose owner is its user id) sorts above the
		// newer id 27. The rest follow newest first, down to the seed's 7.
		Assert.Equal(new long[] { 26, 27, 25, 24, 23, 22, 7 }, Rows().Take(7).Select(r => r.id));
		string Text(long id) => Rows().Single(r => r.id == id).text.text;
		// The level may arrive as a string ("4"). A missing level reads 0, a missing army reads
		// "-", and isOver with win reads "won". Dan's row, with none of level, army, battleStart
		// or isOver, shows "?" for both author and enemy.
		Assert.Equal("Ann (level 4) raids Ogre: fighting; army: a, b", Text(22));
		Assert.Equal("Ben (level 0) raids Ogre: won; army: -", Text(23));
		Assert.Equal("Cid (level 0) raids Ogre: fighting; army: -", Text(24));
		Assert.Equal("? (level 0) raids ?: fighting; army: -", Text(25));
		// The read mark is 27, the newest text message, not the request 26.
		Assert.Equal(27, Player.current.lastReadTextMessageId);
	}
}
