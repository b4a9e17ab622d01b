/*
 * Popups for clan requests and battle starts. Each popup wires its buttons in OnConfigure, and its
 * start and close buttons close it before any callback runs. ClansAskResourcesPopup sends a
 * clan_ask request for fromMessageId, waits for any answer, then closes and reports completion
 * whether the request succeeded or failed. DuelsMatching describes a battle to be matched and
 * cannot change after construction. PvpMatchingPopup spawns its prefab with one and shows a
 * localized waiting text chosen by whether the battle is a raid boss.
 */
using System;
using System.Collections;
using BravelandOnline.Core;
using RalteNex;
using UnityEngine;

/// <summary>Asks the clan for resources through the server, then completes.</summary>
public class ClansAskResourcesPopup : Popup
{
	public PPSpriteButton askButton;
	public PPSpriteButton closeButton;
	public long fromMessageId;
	public Action OnComplete;

	protected override void OnConfigure()
	{
		// A second tap can't start another request, because the coroutine disables this button
		// first.
		askButton.Tap = b => StartCoroutine(AskCoroutine());
		closeButton.Tap = CloseHandler;
	}

	IEnumerator AskCoroutine()
	{
		askButton.IsEnabled = false;
		using (RemoteRequestSecure request = Remote.current.AskClanResources(fromMessageId))
		{
			// Only completion is awaited, so an error answer still closes the popup and invokes
			// OnComplete.
			while (request.status == RemoteRequestStatus.Working)
				yield return null;
		}
		Close();
		OnComplete?.Invoke();
	}
}

public class DuelStartPopup : Popup
{
	public GameObject trimLeadershipObject;
	public GameObject trimLeadershipCommentObject;
	public PPSpriteButton startButton;
	public PPSpriteButton closeButton;
	public Action onStart;

	protected override void OnConfigure()
	{
		startButton.Tap = b =>
		{
			Close();
			onStart?.Invoke();
		};
		closeButton.Tap = CloseHandler;
	}
}

public class RaidbossBattleStartPopup : Popup
{
	public PPSpriteButton startButton;
	public PPSpriteButton closeButton;
	public string[] army = { "swordsman", "archer", "healer" };
	public Action onStart;
	public Action OnComplete;

	protected override void OnConfigure()
	{
		startButton.Tap = b =>
		{
			// Order matters to callers: the popup is closed, then onStart runs, then OnComplete.
			Close();
			onStart?.Invoke();
			OnComplete?.Invoke();
		};
		closeButton.Tap = CloseHandler;
	}
}

/// <summary>What a PvP battle is matched for; the matching itself is the game server's.</summary>
public class DuelsMatching
{
	public readonly bool isClan;
	public readonly string enemyId;
	public readonly long messageId;
	public readonly bool isRaidboss;
	public readonly string[] army;
	public readonly bool isDuel;

	public DuelsMatching(bool isClan, string enemyId, long messageId, bool isRaidboss, string[] army, bool isDuel)
	{
		this.isClan = isClan;
		this.enemyId = enemyId;
		this.messageId = messageId;
		this.isRaidboss = isRaidboss;
		this.army = army;
		this.isDuel = isDuel;
	}
}

/// <summary>Waits for the server to match a battle, holding its matching.</summary>
public class PvpMatchingPopup : Popup
{
	public PPTextMesh text;
	public PPSpriteButton closeButton;
	public DuelsMatching matching;

	public static PvpMatchingPopup Create(DuelsMatching matching)
	{
		// The path must match the prefab name the popup was registered under, such as
		// "Prefabs/PvpMatchingPopup".
		var popup = (PvpMatchingPopup)Spawn(Resources.Load<PvpMatchingPopup>("Prefabs/PvpMatchingPopup"));
		popup.matching = matching;
		popup.text.text = Localization.GetMessage(matching.isRaidboss ? "PvpMatching.Raidboss" : "PvpMatching.Duel");
		// The close button is wired here rather than in OnConfigure, so only popups made through
		// Create get it.
		popup.closeButton.Tap = popup.CloseHandler;
		return popup;
	}
}

public static class RaidbossNotificator
{
	public static void ForceUpdate() { Debug.Log("raid boss notifications updated"); }
}
