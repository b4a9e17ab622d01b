using System;
using RalteNex;
using UnityEngine;

/// <summary>What the chat's sorted insert compares a new entry by.</summary>
public class MessageData
{
	public int messageType;
	public long messageId;
	public bool self;
}

/// <summary>A row of the clan chat; it shows its fields as text.</summary>
public class ClansPopupChatMessageBase : MonoBehaviour
{
	public PPTextMesh text;
	public long id;
	public int messageType;
	public bool self;
	public Action OnComplete;

	protected void Show(long id, int messageType, bool self, string key, params object[] fields)
	{
		this.id = id;
		this.messageType = messageType;
		this.self = self;
		text.text = string.Format(Localization.GetMessage(key), fields);
	}

	public virtual void Refresh(DateTime now) { }
}

public class ClansPopupChatMessage : ClansPopupChatMessageBase
{
	public void Configure(long messageId, string author, string body, DateTime timestampUtc, bool system, int role, int messageType, bool self)
	{
		Show(messageId, messageType, self, system ? "ClansChat.System" : "ClansChat.Message", author, body, timestampUtc);
	}
}

public class ClansPopupChatMessageNotify : ClansPopupChatMessageBase
{
	public void Configure(long messageId, string author, string body, DateTime timestampUtc, int messageType, bool self)
	{
		Show(messageId, messageType, self, "ClansChat.System", author, body, timestampUtc);
	}
}

/// <summary>A request for resources; each refresh shows the time left to its expiry.</summary>
public class ClansPopupChatMessageResources : ClansPopupChatMessageBase
{
	string _author, _resource;
	int _count, _total;
	DateTime _expireTime;

	public void Configure(long messageId, string author, string resource, int resCount, int totalResCount, DateTime timestampUtc, DateTime expireTime, DateTime timeNow, bool self, bool maxDonated, int messageType)
	{
		this.id = messageId;
		this.messageType = messageType;
		this.self = self;
		_author = author;
		_resource = resource;
		_count = resCount;
		_total = totalResCount;
		_expireTime = expireTime;
		Refresh(timeNow);
	}

	public override void Refresh(DateTime now)
	{
		TimeSpan left = _expireTime > now ? _expireTime - now : TimeSpan.Zero;
		Show(id, messageType, self, "ClansChat.Request", _author, _resource, _count, _total, left.ToString(@"hh\:mm\:ss"));
	}
}

public class ClansPopupChatMessageCreature : ClansPopupChatMessageResources { }

public class ClansPopupChatMessageDuel : ClansPopupChatMessageBase
{
	public void Configure(long messageId, string author, int authorRank, string enemy, bool isWin, bool isSelf, bool isOver, DateTime timestampUtc, int messageType, bool self)
	{
		Show(messageId, messageType, self, "ClansChat.Duel", author, authorRank, enemy, Localization.GetMessage(!isOver ? "ClansChat.Fighting" : isWin ? "ClansChat.Won" : "ClansChat.Lost"));
	}
}

public class ClansPopupChatMessageRaidboss : ClansPopupChatMessageBase
{
	public void Configure(long messageId, string author, int authorLevel, string enemy, bool isWin, bool isSelf, bool isOver, DateTime timestampUtc, bool canConnect, string[] army, JValue m, int messageType)
	{
		Show(messageId, messageType, isSelf, "ClansChat.Raidboss", author ?? "?", authorLevel, enemy ?? "?",
			Localization.GetMessage(!isOver ? "ClansChat.Fighting" : isWin ? "ClansChat.Won" : "ClansChat.Lost"), army == null ? "-" : string.Join(", ", army));
	}
}
