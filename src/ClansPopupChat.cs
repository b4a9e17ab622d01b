/*
 * Runs a clan chat popup. Once configured, it loads the clan's messages from the server and then
 * keeps polling for new and changed ones, with a delay that grows after failures and resets after
 * a success. Every server reply goes through ImportMessages, which updates the action-button
 * states and creates or reconfigures one view per message id. The views are kept in a sorted list
 * whose order is mirrored in the container's child order. Sending passes a rate limit kept in a
 * static array, so it carries over when the popup is reopened, then posts the text and imports the
 * reply. The highest message id seen is pushed into the player's clan cache, and a read event lets
 * other listeners update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BravelandOnline;
using BravelandOnline.Core;
using LitJson;
using UnityEngine;
using UnityEngine.UI;
using RalteNex;

public class ClansPopupChat : Popup
{
	private const int MaxMessageLength = 140;

	/// <summary>
	/// Send times of the most recent messages, newest at index 0, with one slot per message allowed
	/// in a period; zero marks an unused slot. Because it is static, it survives closing and
	/// reopening the popup, and OnConfigure resizes it when the cache's per-period count changes.
	/// </summary>
	private static float[] s_messageTimestamps;

	/// <summary>
	/// Fired with the current player whenever the read message id advances, and on every newly
	/// inserted raid boss message.
	/// </summary>
	public static Event<Player> s_onReadMessages = new Event<Player>();

	public PPSpriteButton closeButton;

	public GameObject upperButtons;
	public PPSpriteButton chatButton;
	public PPSpriteButton resourcesButton;
	public PPSpriteButton duelsButton;
	public PPSpriteButton raidbossButton;
	public PPOpacityController raidbossButtonIconsOpacity;
	public PPSprite raidbossCooldownIcon;
	public PPOpacityController resourcesButtonIconRes;
	public PPSprite resourcesButtonIconClock;
	public PPSprite chatButtonIcon;
	public PPSprite refreshIcon;
	public CanvasGroup messagesPanel;
	public ScrollRect scrollRect;

	public GameObject inputArea;
	public InputField inputField;
	public Image inputBackground;

	public RectTransform messagesContainer;

	public ClansPopupChatMessage messagePrototype;
	public ClansPopupChatMessageNotify messageNotifyPrototype;
	public ClansPopupChatMessageResources resourcesMessagePrototype;
	public ClansPopupChatMessageCreature creatureMessagePrototype;
	public ClansPopupChatMessageDuel duelMessagePrototype;
	public ClansPopupChatMessageRaidboss raidbossMessagePrototype;

	public ClansAskResourcesPopup askResourcesPopupPrototype;
	public DuelStartPopup duelStartPopupPrototype;
	public RaidbossBattleStartPopup raidbossBattleStartPopupPrototype;

	public Color errorFlashColor;

	public PPSpriteBundle[] preloadSpriteBundles;

	/// <summary>
	/// True while the input area is shown; the chat button then submits instead of opening.
	/// </summary>
	private bool _chatOpen;
	/// <summary>
	/// Set for the whole send, including any rate-limit wait. It blocks a second Submit and stops
	/// an outside click from closing the input.
	/// </summary>
	private bool _submitting;

	/// <summary>
	/// Message views ordered by chatMessagesComparer; each element's list index is also its sibling
	/// index in messagesContainer.
	/// </summary>
	private List<ClansPopupChatMessageBase> _messages = new List<ClansPopupChatMessageBase>();
	/// <summary>
	/// Highest message id taken in so far. It is the starting id for each poll and send request,
	/// and it only ever grows.
	/// </summary>
	private long _maxId;

	/// <summary>
	/// Poll delays in seconds from the clan cache; _timeoutIndex selects the current delay, and
	/// _timeout counts seconds since the last request.
	/// </summary>
	private float[] _timeouts;
	private int _timeoutIndex;
	private float _timeout;

	private Color _flashOriginalColor;

	private IEnumerator _flashCoroutine;

	/// <summary>
	/// Minimum number of seconds between a send and the send that came s_messageTimestamps.Length
	/// sends before it; zero or less turns the wait off.
	/// </summary>
	private float _messagesPeriod;

	/// <summary>
	/// Asks the polling loop to send a request at once; it is set after an action completes and
	/// when the app resumes.
	/// </summary>
	private bool _forceUpdate;

	/// <summary>
	/// Server-reported permissions; ImportMessages overwrites each one only when its key is present
	/// in a reply.
	/// </summary>
	private bool _canStartRaidbossBattle;
	private bool _canConnectRaidbossBattle;
	private bool _canAskResources;

	/// <summary>
	/// Cleared at configure and set once the first load finishes; CheckLoading reports loading
	/// while it is false.
	/// </summary>
	private bool _isLoaded;

	// ====================================================
	public void OnInputFieldEnd()
	{
		// This only exists for event purposes
	}

	// ====================================================
	public void OnOuterClick()
	{
		// An outside click is ignored during a send, so the input stays open until the reply
		// decides whether to close it.
		if (_submitting)
			return;

		CloseChat();
	}

	protected override bool CheckLoading()
	{
		return !_isLoaded;
	}

	protected override void OnPreConfigure()
	{
		_isLoaded = false;
	}

	protected override void OnConfigure()
	{
		RaidbossNotificator.ForceUpdate();

		if (preloadSpriteBundles != null && preloadSpriteBundles.Length > 0)
		{
			// Bundles are preloaded from last to first, and null slots are skipped.
			for (int i = preloadSpriteBundles.Length - 1; i >= 0; i--)
			{
				if (preloadSpriteBundles[i] == null)
					continue;
				preloadSpriteBundles[i].Preload();
			}
		}
		
		chatButton.Tap = OnChatTap;
		closeButton.Tap = CloseHandler;
		resourcesButton.Tap = OnResourcesTap;
		duelsButton.Tap = OnDuelTap;
		raidbossButton.Tap = OnRaidbossTap;

		// The input background colour is captured here so FlashCoroutine always fades back to the
		// same colour, even when a flash is cut short and restarted.
		_flashOriginalColor = inputBackground.color;

		ClansCache clansCache = Player.current.cache.clans;

		_timeouts = clansCache.chatTimeouts;
		
		_messagesPeriod = clansCache.chatMessagesPeriod;
		int messagesTimesLength = clansCache.chatMessagesPerPeriod;
		// The rate-limit array is created once; later configures resize it, and Array.Resize keeps
		// the existing send times that fit in the new length.
		if (s_messageTimestamps == null)
		{
			s_messageTimestamps = new float[messagesTimesLength];
		}
		else if (s_messageTimestamps.Length != messagesTimesLength)
		{
			Array.Resize(ref s_messageTimestamps, messagesTimesLength);
		}

		// Every button under upperButtons closes this popup and spawns the Popup found on the
		// object it references.
		PPButtonBase[] upperButtonsList = upperButtons.GetComponentsInChildren<PPButtonBase>();
		for (int i = 0; i < upperButtonsList.Length; i++)
		{
			upperButtonsList[i].Tap = (b) =>
			{
				Close();
				Spawn(b.ObjectReference.GetComponent<Popup>());
			};
		}

		// Both action buttons start in their ready state and all three permissions start true; the
		// first server reply can turn them off.
		resourcesButtonIconClock.opacity = 0f;
		resourcesButtonIconRes.opacity = 1f;

		raidbossButtonIconsOpacity.opacity = 1f;
		raidbossCooldownIcon.opacity = 0f;

		_canStartRaidbossBattle = true;
		_canAskResources = true;
		_canConnectRaidbossBattle = true;

		StartCoroutine(LoadMessagesCoroutine());
	}

	/// <summary>
	/// Shows a loading popup and waits for textures. It then fetches the full list with id 0 and no
	/// extra ids, starts polling and fades the message panel in.
	/// </summary>
	private IEnumerator LoadMessagesCoroutine()
	{
		_isLoaded = false;
		LoadingPopup loading = LoadingPopup.Create(Localization.GetMessage("ClansPopupClan.GettingClan"), 0.5f, 1f);


		while (PPTextureManager.current.isLoading)
		{
			yield return null;
		}

		using (RemoteRequestSecure r = Remote.current.GetClanMessages(0, null))
		{
			while (r.status == RemoteRequestStatus.Working)
				yield return null;

			if (r.status == RemoteRequestStatus.Success)
			{
				loading.Close();
				_timeoutIndex = 0;
				ImportMessages(r.result);
				// After the import, _maxId is raised to the cached maximum if that is higher, so
				// the first poll starts from whichever id is larger.
				ReadMessage(Player.current.cache.clans.maxIdMessages);
			}
			else
			{
				loading.Close();
				
				// Offline errors close the popup without ever starting the polling loop; other
				// errors only lengthen the first poll delay.
				if (r.error.CheckOffline())
				{
					AlertPopup.Create(Localization.GetMessage("UnitRefill.NoConnection"));
					Close();
					yield break;
				}

				// Back-off step: with delays of, say, 5, 10 and 30 seconds, repeated failures move
				// the index from 0 to 1 to 2, and it then stays at 2.
				_timeoutIndex = Mathf.Min(_timeouts.Length - 1, _timeoutIndex + 1);
			}

			_timeout = 0f;
		}

		// Loading ends even after a non-offline failure, and the polling loop retries.
		_isLoaded = true;

		StartCoroutine(RefreshMessagesCoroutine());

		// Cross-fade over half a second. At 0.25 s, t is 0.5, so the refresh icon and the panel
		// are both at half opacity; the icon is destroyed once the fade ends.
		const float duration = 0.5f;
		float time = 0f;
		while (time < duration)
		{
			float t = time / duration;

			refreshIcon.opacity = 1f - t;
			messagesPanel.alpha = t;
			
			yield return null;
			time += Time.deltaTime;
		}
		
		Destroy(refreshIcon.gameObject);
		messagesPanel.alpha = 1f;
	}

	/// <summary>
	/// Endless polling loop that lasts as long as Unity keeps the popup's coroutines running.
	/// </summary>
	private IEnumerator RefreshMessagesCoroutine()
	{
		while (true)
		{
			// Waits until the current delay has passed or a forced update is requested, whichever
			// comes first.
			while (_timeout < _timeouts[_timeoutIndex] && !_forceUpdate)
			{
				yield return null;
				_timeout += Time.deltaTime;
			}

			// The flag is cleared before the request, so a force raised while the request is in
			// flight triggers another poll straight after it.
			bool forced = _forceUpdate;
			_forceUpdate = false;

			// Ids of every resource, duel, raid boss and creature view go with the request so the
			// reply can carry their current state; the list is null when there are none.
			List<long> resMessagesIds = GetAllExtraMessageIds();

			using (RemoteRequestSecure r = Remote.current.GetClanMessages(_maxId, resMessagesIds))
			{
				while (r.status == RemoteRequestStatus.Working)
					yield return null;

				if (r.status == RemoteRequestStatus.Success)
				{
					_timeoutIndex = 0;
					ImportMessages(r.result);
				}
				else if (!forced)
				{
					// A failed forced poll leaves the delay unchanged; only failures of regular
					// polls move the back-off forward.
					_timeoutIndex = Mathf.Min(_timeouts.Length - 1, _timeoutIndex + 1);
				}
			}

			// Every attempt, successful or not, restarts the delay count.
			_timeout = 0f;
		}
	}
	
	/// <summary>
	/// Locks the input, applies the rate limit, records the send time, then posts the text with
	/// _maxId and imports the reply. On failure the input flashes and stays open with its text.
	/// </summary>
	private IEnumerator SendMessageCoroutine(string text)
	{
		_submitting = true;
		chatButton.ShouldReceiveInput = false;
		inputField.interactable = false;
		
		chatButtonIcon.Play("chat_button_refresh");
		chatButtonIcon.GetComponent<Rotation>().enabled = true;

		// The last slot holds the send time from N sends ago. For example, with three slots and a
		// 60 second period, sends at 100, 110 and 120 s leave 100 in the last slot, so a send at
		// 130 s waits 30 s.
		if (_messagesPeriod > 0f && s_messageTimestamps[s_messageTimestamps.Length - 1] > 0f)
		{
			float timePassed = Time.realtimeSinceStartup - s_messageTimestamps[s_messageTimestamps.Length - 1];
			if (timePassed < _messagesPeriod)
			{
				yield return new WaitForSeconds(_messagesPeriod - timePassed);
			}
		}

		// Moves every time one slot older, dropping the oldest, and stores now at the front. This
		// happens before the request, so failed posts count too.
		for (int i = s_messageTimestamps.Length - 2; i >= 0; i--)
		{
			s_messageTimestamps[i + 1] = s_messageTimestamps[i];
		}
		s_messageTimestamps[0] = Time.realtimeSinceStartup;

		bool close = false;

		using (RemoteRequestSecure r = Remote.current.PostClanMessage(text, _maxId))
		{
			while (r.status == RemoteRequestStatus.Working)
				yield return null;

			if (r.status == RemoteRequestStatus.Success)
			{
				close = true;
				ImportMessages(r.result);
				_timeoutIndex = 0;
			}
			else
			{
				if (_flashCoroutine != null)
					StopCoroutine(_flashCoroutine);
				// Any running flash is stopped first so that two flashes never write the
				// background colour at once.
				StartCoroutine(_flashCoroutine = FlashCoroutine());
			}

			_timeout = 0f;
		}

		inputField.interactable = true;
		chatButton.ShouldReceiveInput = true;

		chatButtonIcon.Play("chat_button_send");
		chatButtonIcon.GetComponent<Rotation>().enabled = false;
		chatButtonIcon.transform.localRotation = Quaternion.identity;

		// Only a successful send clears the text and closes the input area.
		if (close)
		{
			inputField.text = string.Empty;
			CloseChat();
		}
		
		_submitting = false;
	}

	/// <summary>
	/// Blinks the input background to errorFlashColor and back twice, each half taking about 0.3 s,
	/// then restores the captured colour.
	/// </summary>
	private IEnumerator FlashCoroutine()
	{
		const float flashDuration = 0.3f;

		for (int i = 0; i < 2; i++)
		{
			for (float t = 0f; t < 1f; t += Time.deltaTime / flashDuration)
			{
				inputBackground.color = Color.Lerp(_flashOriginalColor, errorFlashColor, t);
				yield return null;
			}
			for (float t = 0f; t < 1f; t += Time.deltaTime / flashDuration)
			{
				inputBackground.color = Color.Lerp(errorFlashColor, _flashOriginalColor, t);
				yield return null;
			}
		}
		
		inputBackground.color = _flashOriginalColor;
		_flashCoroutine = null;
	}

	private void ImportMessages(JObject result)
	{
		// Server time, falling back to the local UTC clock, is the default timestamp for entries
		// and is passed to every view's Refresh.
		DateTime now = result.DateTimeUtc("now", DateTime.UtcNow);
		_canAskResources = result.ContainsKey("canAskResources") ? result.Bool("canAskResources") : _canAskResources;
		_canConnectRaidbossBattle = result.ContainsKey("canConnectRaidbossBattle") ? result.Bool("canConnectRaidbossBattle") : _canConnectRaidbossBattle;
		_canStartRaidbossBattle = result.ContainsKey("canStartRaidbossBattle") ? result.Bool("canStartRaidbossBattle") : _canStartRaidbossBattle;


		// The icons mirror the permissions. A clock replaces the resource icon when asking is not
		// allowed, and a cooldown icon replaces the raid boss icons when a battle cannot be
		// started.
		if (!_canAskResources)
		{
			resourcesButtonIconClock.opacity = 1f;
			resourcesButtonIconRes.opacity = 0f;
		}
		else
		{
			resourcesButtonIconClock.opacity = 0f;
			resourcesButtonIconRes.opacity = 1f;
		}

		if (!_canStartRaidbossBattle)
		{
			raidbossButtonIconsOpacity.opacity = 0f;
			raidbossCooldownIcon.opacity = 1f;
		}
		else
		{
			raidbossButtonIconsOpacity.opacity = 1f;
			raidbossCooldownIcon.opacity = 0f;
		}

		JArray messages = result.Array("messages");
		if (messages != null && messages.Count > 0)
		{
			for (int i = 0; i < messages.Count; i++)
			{
				JValue m = messages[i];

				long messageId = m.Long("id");
				// Entries without a positive id are skipped.
				if (messageId <= 0)
					continue;

				int type = m.Int("type", 0);

				// Type 1 is always shown as a system text, and only type 0 advances the player's
				// last-read text id. Text entries with an empty body are dropped.
				if (type == 0 || type == 1)
				{
					if (type == 0 && messageId > Player.current.lastReadTextMessageId)
					{
						Player.current.lastReadTextMessageId = messageId;
					}
					
					string author = m.String("author") ?? string.Empty;
					string body = m.String("body") ?? string.Empty;
					bool system = m.Bool("system") || type == 1;
					int role = m.Int("role");
					if (string.IsNullOrEmpty(body))
						continue;
					
					DateTime timestampUtc = m.DateTimeUtc("timestamp", now);
					

					MessageData messageData = new MessageData { messageType = type, messageId = messageId, self = (author == Player.current.cache.name) };
					
					AddMessage(messageId, author, body, timestampUtc, system, role, messageData);
				}
				else if (type == 2)
				{
					string author = m.String("author") ?? string.Empty;
					string resource = m.String("resourceId") ?? string.Empty;
					int totalResCount = m.Int("totalAmount", 0);
					int resCount = m.Int("currentAmount", 0);
					bool self = m.Bool("isSelf") ;
					bool maxDonated = m.Bool("maxDonated");
					bool isVisible = m.Bool("isVisible", true);
					
					DateTime timestampUtc = m.DateTimeUtc("timestamp", now);
					DateTime expireTime = m.DateTimeUtc("expireTime", now);

					MessageData messageData = new MessageData {messageType = type, messageId = messageId, self = self};
					
					AddResourcesMessage(messageId, author, timestampUtc, expireTime, now, resource, resCount, totalResCount, self, isVisible, maxDonated, messageData);
				}
				else if (type == 3)
				{
					string author = m.String("author") ?? string.Empty;
					string enemy = m.String("enemy") ?? string.Empty;
					// A missing author rank defaults to -1.
					int authorRank = m.Int("authorRank", -1);
					DateTime timestampUtc = m.DateTimeUtc("timestamp", now);
					bool self = m.Bool("isSelf");
					bool isOver = m.Bool("isOver");
					bool isWin = m.Bool("win");
					bool isVisible = m.Bool("isVisible", true);

					MessageData messageData = new MessageData { messageType = type, messageId = messageId, self = self };
					
					AddDuelMessage(messageId, author, authorRank, enemy, isWin, self, isVisible, isOver, timestampUtc, messageData);
				}
				else if (type == 4)
				{
					string author = m.String("author") ?? string.Empty;
					string enemy = m.String("enemy") ?? string.Empty;
					// The level arrives as a string; Convert.ToInt32 turns a missing value into 0.
					int level = Convert.ToInt32(m.String("level"));
					DateTime timestampUtc = m.DateTimeUtc("timestamp", now);
					bool self = m.Bool("isSelf");
					bool isOver = m.Bool("isOver");
					bool isWin = m.Bool("win");
					bool start = m.Bool("battleStart");
					bool isVisible = m.Bool("isVisible", true);
					JArray army = m.Array("army");
					string[] armyArray;
					
					MessageData messageData = new MessageData {messageType = type, messageId = messageId, self = self };
					if (army != null)
					{
						armyArray = new string[army.Count];
						for (int j = 0; j < army.Count; j++)
						{
							armyArray[j] = army[j].String();
						}

						AddRaidbossMessage(messageId, author, level, enemy, isWin, self, isVisible, isOver, timestampUtc, _canConnectRaidbossBattle, armyArray, m, messageData);
					}
					else if (isOver)
					{
						AddRaidbossMessage(messageId, author, level, enemy, isWin, self, isVisible, isOver, timestampUtc, _canConnectRaidbossBattle, null, m, messageData);
					}
					else if (start && !self)
					{
						AddRaidbossMessage(messageId, author, level, enemy, false, self, isVisible, false, timestampUtc, _canConnectRaidbossBattle, null, m, messageData);
					}
					else
					{
						AddRaidbossMessage(messageId, null, level, null, false, false, isVisible, false, timestampUtc, _canConnectRaidbossBattle, null, null, messageData);
					}
				}
				else if (type == 5)
				{
					string author = m.String("author") ?? string.Empty;
					string resource = m.String("resourceId") ?? string.Empty;
					int totalResCount = m.Int("totalAmount", 0);
					int resCount = m.Int("currentAmount", 0);
					bool self = m.Bool("isSelf") ;
					bool maxDonated = m.Bool("maxDonated");
					bool isVisible = m.Bool("isVisible", true);
					
					DateTime timestampUtc = m.DateTimeUtc("timestamp", now);
					DateTime expireTime = m.DateTimeUtc("expireTime", now);

					MessageData messageData = new MessageData {messageType = type, messageId = messageId, self = self};
					
					AddCreatureMessage(messageId, author, timestampUtc, expireTime, now, resource, resCount, totalResCount, self, isVisible, maxDonated, messageData);
				}
				else if (type == 6) // Notify message creature
				{
					string author = m.String("author") ?? string.Empty;
					string body = m.String("body") ?? string.Empty;
					// Notify entries with an empty body are skipped, like text entries.
					if (string.IsNullOrEmpty(body))
						continue;
					DateTime timestampUtc = m.DateTimeUtc("timestamp", now);
					MessageData messageData = new MessageData { messageType = type, messageId = messageId, self = author == Player.current.cache.name };
					
					AddNotifyCreatureMessage(messageId, author, body, timestampUtc, messageData);
				}
			}
		}

		// After the import, every view, old or new, is refreshed against the server time, so
		// time-based views update even when no entry for them arrived.
		for (int i = 0; i < _messages.Count; i++)
		{
			_messages[i].Refresh(now);
		}
	}

	/// <summary>
	/// Inserts a new raid boss view at its sorted position, or reconfigures the existing view with
	/// the same id. Unlike ReadMessage, the read event fires on every insertion, even when the id
	/// does not raise _maxId.
	/// </summary>
	private void AddRaidbossMessage(long messageId, string author, int authorLevel, string enemy, bool isWin, bool isSelf, bool isVisible, bool isOver, DateTime timestampUtc, bool canConnect, string[] army, JValue m, MessageData extraData)
	{
		// A negative result is treated as no match, and its bitwise complement as the position
		// that keeps the list sorted.
		int index = _messages.BinarySearchFirst(extraData, chatMessagesComparer);
		if (index < 0)
		{
			ClansPopupChatMessageRaidboss raidbossMessage = Instantiate(raidbossMessagePrototype);
			raidbossMessage.Configure(messageId, author, authorLevel, enemy, isWin, isSelf, isOver, timestampUtc, canConnect, army, m, extraData.messageType);
			raidbossMessage.OnComplete = OnResourcesMessageComplete;
			raidbossMessage.gameObject.SetActive(isVisible);
			
			Transform raidbossMessageTransform = raidbossMessage.transform;
			raidbossMessageTransform.SetParent(messagesContainer, false);

			// The same index is used for the list and for the sibling order, so on screen the
			// views follow the comparer's order.
			int safeIndex = ~index;
			_messages.Insert(safeIndex, raidbossMessage);
			raidbossMessageTransform.SetSiblingIndex(safeIndex);

			if (messageId > _maxId)
			{
				_maxId = messageId;

				if (Player.current.cache.clans.maxIdMessages < _maxId)
				{
					Player.current.cache.clans.maxIdMessages = _maxId;
				}

				if (Player.current.cache.clans.lastIdMessages < _maxId)
				{
					Player.current.cache.clans.lastIdMessages = _maxId;
					SaveManager.current.SaveCache(Player.current);
				}
			}
			s_onReadMessages.Fire(Player.current);
		}
		else
		{
			ClansPopupChatMessageRaidboss message = (ClansPopupChatMessageRaidboss)_messages[index];
			if (message != null)
			{
				message.Configure(messageId, author, authorLevel, enemy, isWin, isSelf, isOver, timestampUtc, canConnect, army, m, extraData.messageType);
				message.gameObject.SetActive(isVisible);
			}
		}
	}

	/// <summary>
	/// Same insert-or-update pattern as AddRaidbossMessage, but a new view goes through
	/// ReadMessage, so the event fires only when the id is above _maxId.
	/// </summary>
	private void AddDuelMessage(long messageId, string author, int authorRank, string enemy, bool isWin, bool isSelf, bool isVisible, bool isOver, DateTime timestampUtc, MessageData extraData)
	{
		int index = _messages.BinarySearchFirst(extraData, chatMessagesComparer);
		if (index < 0)
		{
			ClansPopupChatMessageDuel duelMessage = Instantiate(duelMessagePrototype);
			duelMessage.Configure(messageId, author, authorRank, enemy, isWin, isSelf, isOver, timestampUtc, extraData.messageType, extraData.self);
			duelMessage.OnComplete = OnResourcesMessageComplete;
			duelMessage.gameObject.SetActive(isVisible);
			
			Transform duelMessageTransform = duelMessage.transform;
			duelMessageTransform.SetParent(messagesContainer, false);

			int safeIndex = ~index;
			_messages.Insert(safeIndex, duelMessage);
			duelMessageTransform.SetSiblingIndex(safeIndex);

			ReadMessage(messageId);
		}
		else
		{
			ClansPopupChatMessageDuel message = (ClansPopupChatMessageDuel)_messages[index];
			if (message != null)
			{
				message.Configure(messageId, author, authorRank, enemy, isWin, isSelf, isOver, timestampUtc, extraData.messageType, extraData.self);
				message.gameObject.SetActive(isVisible);
			}
		}
	}

	/// <summary>
	/// Advances the read id; ids not above _maxId change nothing. The cache's maxIdMessages only
	/// grows, and the cache is saved only when lastIdMessages grows.
	/// </summary>
	private void ReadMessage(long messageId)
	{
		if (messageId <= _maxId)
			return;
		_maxId = messageId;

		if (Player.current.cache.clans.maxIdMessages < _maxId)
		{
			Player.current.cache.clans.maxIdMessages = _maxId;
		}

		if (Player.current.cache.clans.lastIdMessages < _maxId)
		{
			Player.current.cache.clans.lastIdMessages = _maxId;
			SaveManager.current.SaveCache(Player.current);
		}
		s_onReadMessages.Fire(Player.current);
	}

	/// <summary>
	/// Insert-or-update for type 2 entries; an existing view is reconfigured with the latest counts
	/// and visibility on each poll.
	/// </summary>
	private void AddResourcesMessage(long messageId, string author, DateTime timestampUtc, DateTime expireTime, DateTime timeNow,
	                                string resource, int resCount, int totalResCount, bool self, bool isVisible, bool maxDonated, MessageData extraData)
	{
		int index = _messages.BinarySearchFirst(extraData, chatMessagesComparer);
		if (index < 0)
		{
			ClansPopupChatMessageResources resourcesMessage = Instantiate(resourcesMessagePrototype);
			resourcesMessage.Configure(messageId, author, resource, resCount, totalResCount, timestampUtc, expireTime, timeNow, self, maxDonated, extraData.messageType);
			resourcesMessage.OnComplete = OnResourcesMessageComplete;
			resourcesMessage.gameObject.SetActive(isVisible);
			
			Transform resourcesMessageTransform = resourcesMessage.transform;
			resourcesMessageTransform.SetParent(messagesContainer, false);
			
			int safeIndex = ~index;
			_messages.Insert(safeIndex, resourcesMessage);
			resourcesMessageTransform.SetSiblingIndex(safeIndex);
			
			ReadMessage(messageId);
		}
		else
		{
			ClansPopupChatMessageResources message = (ClansPopupChatMessageResources)_messages[index];
			if (message != null)
			{
				message.Configure(messageId, author, resource, resCount, totalResCount, timestampUtc, expireTime, timeNow, self, maxDonated, extraData.messageType);
				message.gameObject.SetActive(isVisible);
			}
		}
	}
	/// <summary>
	/// Same as AddResourcesMessage but built from the creature prototype, for type 5 entries.
	/// </summary>
	private void AddCreatureMessage(long messageId, string author, DateTime timestampUtc, DateTime expireTime, DateTime timeNow,
                                    string resource, int resCount, int totalResCount, bool self, bool isVisible, bool maxDonated, MessageData extraData)
    {
        int index = _messages.BinarySearchFirst(extraData, chatMessagesComparer);
        if (index < 0)
        {
	        ClansPopupChatMessageCreature creatureMessage = Instantiate(creatureMessagePrototype);
            creatureMessage.Configure(messageId, author, resource, resCount, totalResCount, timestampUtc, expireTime, timeNow, self, maxDonated, extraData.messageType);
            creatureMessage.OnComplete = OnResourcesMessageComplete;
            creatureMessage.gameObject.SetActive(isVisible);
			
            Transform creatureMessageTransform = creatureMessage.transform;
            creatureMessageTransform.SetParent(messagesContainer, false);
			
            int safeIndex = ~index;
            _messages.Insert(safeIndex, creatureMessage);
            creatureMessageTransform.SetSiblingIndex(safeIndex);
			
            ReadMessage(messageId);
        }
        else
        {
	        ClansPopupChatMessageCreature message = (ClansPopupChatMessageCreature)_messages[index];
            if (message != null)
            {
                message.Configure(messageId, author, resource, resCount, totalResCount, timestampUtc, expireTime, timeNow, self, maxDonated, extraData.messageType);
                message.gameObject.SetActive(isVisible);
            }
        }
    }

	/// <summary>
	/// Text views are only ever added; an entry whose id is already listed is ignored, not
	/// reconfigured.
	/// </summary>
	private void AddMessage(long messageId, string author, string body, DateTime timestampUtc, bool system, int role, MessageData extraData)
	{
		int index = _messages.BinarySearchFirst(extraData, chatMessagesComparer);
		if (index < 0)
		{
			ClansPopupChatMessage message = Instantiate(messagePrototype);
			message.Configure(messageId, author, body, timestampUtc, system, role, extraData.messageType, extraData.self);
			
			Transform messageTransform = message.transform;
			messageTransform.SetParent(messagesContainer, false);

			int safeIndex = ~index;
			_messages.Insert(safeIndex, message);
			messageTransform.SetSiblingIndex(safeIndex);
			
			ReadMessage(messageId);
		}
	}

	/// <summary>
	/// Like AddMessage, notify views are created once and never updated.
	/// </summary>
	private void AddNotifyCreatureMessage(long messageId, string author, string body, DateTime timestampUtc, MessageData extraData)
	{
		int index = _messages.BinarySearchFirst(extraData, chatMessagesComparer);
		if (index < 0)
		{
			ClansPopupChatMessageNotify message = Instantiate(messageNotifyPrototype);
			message.Configure(messageId, author, body, timestampUtc, extraData.messageType, extraData.self);
			
			Transform messageTransform = message.transform;
			messageTransform.SetParent(messagesContainer, false);

			int safeIndex = ~index;
			_messages.Insert(safeIndex, message);
			messageTransform.SetSiblingIndex(safeIndex);
			
			ReadMessage(messageId);
		}
	}

	/// <summary>
	/// Returns null rather than an empty list when no such views exist. Text and notify views are
	/// left out because imports never update them.
	/// </summary>
	private List<long> GetAllExtraMessageIds()
	{
		List<long> retVal = null;
		if(_messages != null && _messages.Count > 0)
		{
			foreach (ClansPopupChatMessageBase chatMessage in _messages)
			{
				if ((chatMessage as ClansPopupChatMessageResources != null)
				    || (chatMessage as ClansPopupChatMessageDuel != null)
				    || (chatMessage as ClansPopupChatMessageRaidboss != null)
				    || (chatMessage as ClansPopupChatMessageCreature != null))
				{
					if(retVal == null)
						retVal = new List<long>();
					retVal.Add(chatMessage.id);
				}
			}
		}

		return retVal;
	}

	// ====================================================

	private void OnDuelTap(PPButtonBase obj)
	{
		// A duel starts only after the player confirms the prompt. The duel popup then hides its
		// leadership-trim objects and starts matchmaking from onStart.
		PromptPopup ask = PromptPopup.Create(Localization.GetMessage("ClansPopupChat.LeadershipLower"), 1f, 1f);
		ask.onResult = (PromptPopup p) =>
		{
			if (p.result == PromptPopupResult.Yes)
			{
				DuelStartPopup duel = (DuelStartPopup)Spawn(duelStartPopupPrototype);
				duel.trimLeadershipObject.gameObject.SetActive(false);
				duel.trimLeadershipCommentObject.gameObject.SetActive(false);
				duel.onStart = () =>
				{
					PvpMatchingPopup.Create(new DuelsMatching(true, null, 0L, false, null, true));
				};
			}
		};
	}

	private void OnRaidbossTap(PPButtonBase obj)
	{

		RaidbossBattleStartPopup raidbossBattle = (RaidbossBattleStartPopup)Spawn(raidbossBattleStartPopupPrototype);
		raidbossBattle.OnComplete = OnResourcesMessageComplete;

		raidbossBattle.onStart = () =>
		{
			// Marks the player as host before matchmaking is created with the army chosen in the
			// start popup.
			Player.current.isRaidbossHost = true;
			
			PvpMatchingPopup.Create(new DuelsMatching(true, null, 0L, true, raidbossBattle.army, false));
		};
	}

	private void OnResourcesTap(PPButtonBase obj)
	{
		ClansAskResourcesPopup resourcesPopup = (ClansAskResourcesPopup)Spawn(askResourcesPopupPrototype);
		// The popup gets the newest known id and a completion callback that forces a poll.
		resourcesPopup.fromMessageId = _maxId;
		resourcesPopup.OnComplete = OnResourcesMessageComplete;
	}

	/// <summary>
	/// Forces the next poll at once. Either the flag or the timeout set to the current delay ends
	/// the wait in RefreshMessagesCoroutine on its next frame.
	/// </summary>
	private void OnResourcesMessageComplete()
	{
		_forceUpdate = true;
		_timeout = _timeouts[_timeoutIndex];
	}

	/// <summary>
	/// The chat button opens the input on the first tap and sends on the next.
	/// </summary>
	private void OnChatTap(PPButtonBase obj)
	{
		if (!_chatOpen)
		{
			OpenChat();
		}
		else
		{
			Submit();
		}
	}

	private void Submit()
	{
		if (_submitting)
			return;

		// Surrounding whitespace is trimmed, and text that is empty after trimming sends nothing.
		string text = (inputField.text ?? String.Empty).Trim();
		
		if (text != String.Empty)
		{
			StartCoroutine(SendMessageCoroutine(text));
		}
	}

	private void OpenChat()
	{
		if (_chatOpen)
			return;

		chatButtonIcon.Play("chat_button_send");
		chatButtonIcon.GetComponent<Rotation>().enabled = false;
		chatButtonIcon.transform.localRotation = Quaternion.identity;

		inputArea.SetActive(true);
		inputField.ActivateInputField();
		inputField.Select();

		// Jumps to the top of the scroll view (normalized position 1) and disables scrolling while
		// the input is open.
		scrollRect.verticalNormalizedPosition = 1f;
		scrollRect.enabled = false;

		_submitting = false;
		_chatOpen = true;
	}

	private void CloseChat()
	{
		if (!_chatOpen)
			return;

		inputArea.SetActive(false);
		scrollRect.enabled = true;

		chatButtonIcon.Play("chat_button_open");
		chatButtonIcon.GetComponent<Rotation>().enabled = false;
		chatButtonIcon.transform.localRotation = Quaternion.identity;

		_chatOpen = false;
	}

	/// <summary>
	/// Unity calls this on pause and resume; on resume the next poll is forced so the list catches
	/// up.
	/// </summary>
	void OnApplicationPause(bool pause)
	{
		if (!pause)
		{
			_forceUpdate = true;
		}
	}
	
	/// <summary>
	/// Own resource and creature requests (types 2 and 5 with self set) rank 0, and everything else
	/// ranks 1, so under the usual sign convention own requests come first. Equal ranks compare the
	/// incoming id against the listed one: a listed id of 10 against an incoming 12 returns 1,
	/// which puts higher ids earlier, and 0 means the same id.
	/// </summary>
	private int chatMessagesComparer(ClansPopupChatMessageBase messageBase, MessageData messageData)
	{
		int a = messageBase.messageType == 2 || messageBase.messageType == 5 ? (messageBase.self ? 0 : 1) : 1;
		int b = messageData.messageType == 2 || messageData.messageType == 5 ? (messageData.self ? 0 : 1) : 1;
		
		int result = a - b;

		if (result != 0)
			return result;

		return messageData.messageId.CompareTo(messageBase.id);
	}
}
