// Stand-in for the game server (a game's server is not rebuilt): plain HTTP + JSON on loopback,
// accounts and the one clan kept in memory, the clan seeded from clan.json. A POST to /name with a
// JSON body calls the method of that name; an answer with "error" is a refusal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LitJson;

namespace GameServer
{
	public class Server
	{
		class Account
		{
			public long id;
			public string token, session, name, email, password;
			public int registerType;
		}

		class Refusal : Exception
		{
			public Refusal(string code) : base(code) { }
		}

		static readonly TimeSpan RequestLife = TimeSpan.FromHours(8);
		readonly HttpListener _listener = new HttpListener();
		readonly List<Account> _accounts = new List<Account>();
		long _nextMessageId;

		/// <summary>The version clients must send; another one is refused with version_conflict.</summary>
		public string requiredVersion = "1.0.0";
		public readonly List<JsonData> clan = new List<JsonData>();
		public string url { get; private set; }

		public Server()
		{
			DateTime now = DateTime.UtcNow;
			foreach (JsonData m in JsonMapper.ToObject(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "clan.json"))))
			{
				m["timestamp"] = Time(now.AddMinutes(-(int)m["minutesAgo"]));
				if (m.ContainsKey("expiresInMinutes"))
					m["expireTime"] = Time(now.AddMinutes((int)m["expiresInMinutes"]));
				clan.Add(m);
			}
			_nextMessageId = clan.Count + 1;
		}

		static string Time(DateTime t) { return t.ToString("o"); }

		/// <summary>Listens on a free loopback port, once; returns the address.</summary>
		public string Start()
		{
			if (url != null)
				return url;
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			url = "http://127.0.0.1:" + port;
			_listener.Prefixes.Add(url + "/");
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
			return url;
		}

		public void Stop() { _listener.Close(); }

		void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try { context = _listener.GetContext(); }
				catch (Exception) { return; }
				JsonData answer;
				try
				{
					JsonData body = JsonMapper.ToObject(new StreamReader(context.Request.InputStream).ReadToEnd());
					lock (clan)
						answer = Handle(context.Request.Url.AbsolutePath.Trim('/'), body);
				}
				catch (Refusal e)
				{
					answer = new JsonData();
					answer["error"] = e.Message;
				}
				byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJson());
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}

		static string Text(JsonData body, string key) { return body.ContainsKey(key) && body[key] != null ? body[key].ToString() : null; }

		JsonData Handle(string method, JsonData body)
		{
			if (Text(body, "version") != requiredVersion)
				throw new Refusal("version_conflict");
			string session = Text(body, "session");
			Account signedIn = _accounts.FirstOrDefault(a => session != null && a.session == session);
			switch (method)
			{
				case "new_game":
					var guest = new Account { id = _accounts.Count + 1, token = Guid.NewGuid().ToString("N") };
					guest.name = "Guest" + guest.id;
					_accounts.Add(guest);
					return SignIn(guest);
				case "login_guest":
					return SignIn(_accounts.FirstOrDefault(a => a.token == Text(body, "token")) ?? throw new Refusal("wipe_server"));
				case "login_email":
					Account account = _accounts.FirstOrDefault(a => a.email == Text(body, "email") && a.password == Text(body, "password")) ?? throw new Refusal("cant_login");
					string previous = Text(body, "prev_session");
					if (previous != null && account.session != previous)
						throw new Refusal("prev_session");
					return SignIn(account);
				case "register_email":
					string name = Text(body, "name"), email = Text(body, "email"), password = Text(body, "password");
					if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
						throw new Refusal("invalid_registration");
					if (_accounts.Any(a => a.email == email))
						throw new Refusal("email_taken");
					if (signedIn == null)
						_accounts.Add(signedIn = new Account { id = _accounts.Count + 1 });
					signedIn.name = name;
					signedIn.email = email;
					signedIn.password = password;
					signedIn.registerType = 1;
					return SignIn(signedIn);
			}
			if (signedIn == null)
				throw new Refusal("not_authenticated");
			switch (method)
			{
				case "clan_messages":
					return Messages(signedIn, body);
				case "clan_post":
					Add(signedIn, 0)["body"] = Text(body, "text");
					return Messages(signedIn, body);
				case "clan_ask":
					if (!CanAsk(signedIn))
						throw new Refusal("cant_ask");
					JsonData request = Add(signedIn, 2);
					request["resourceId"] = "gold";
					request["totalAmount"] = 100;
					request["currentAmount"] = 0;
					request["expireTime"] = Time(DateTime.UtcNow + RequestLife);
					var done = new JsonData();
					done["ok"] = true;
					return done;
			}
			throw new Refusal("unknown_method");
		}

		JsonData SignIn(Account account)
		{
			account.session = Guid.NewGuid().ToString("N");
			var answer = new JsonData();
			answer["session"] = account.session;
			answer["id"] = account.id;
			answer["name"] = account.name;
			answer["registerType"] = account.registerType;
			if (account.token != null)
				answer["token"] = account.token;
			if (account.email != null)
				answer["email"] = account.email;
			return answer;
		}

		JsonData Add(Account author, int type)
		{
			var m = new JsonData();
			m["id"] = _nextMessageId++;
			m["type"] = type;
			m["author"] = author.name;
			m["owner"] = author.id;
			m["timestamp"] = Time(DateTime.UtcNow);
			clan.Add(m);
			return m;
		}

		static bool Open(JsonData m) { return !m.ContainsKey("expireTime") || DateTime.Parse(m["expireTime"].ToString()).ToUniversalTime() > DateTime.UtcNow; }
		static bool Owns(Account a, JsonData m) { return m.ContainsKey("owner") && m["owner"].ToString() == a.id.ToString(); }
		bool CanAsk(Account a) { return !clan.Any(m => (int)m["type"] == 2 && Owns(a, m) && Open(m)); }

		/// <summary>Messages newer than "from" and those listed in "ids", each with isSelf for the caller.</summary>
		JsonData Messages(Account caller, JsonData body)
		{
			long from = long.Parse(Text(body, "from") ?? "0");
			var ids = new HashSet<string>();
			if (body.ContainsKey("ids") && body["ids"] != null && body["ids"].IsArray)
				foreach (JsonData id in body["ids"])
					ids.Add(id.ToString());
			var answer = new JsonData();
			answer["now"] = Time(DateTime.UtcNow);
			answer["canAskResources"] = CanAsk(caller);
			bool raidOpen = clan.Any(m => (int)m["type"] == 4 && !(m.ContainsKey("isOver") && (bool)m["isOver"]));
			answer["canStartRaidbossBattle"] = !raidOpen;
			answer["canConnectRaidbossBattle"] = raidOpen;
			answer["messages"] = new JsonData();
			answer["messages"].SetJsonType(JsonType.Array);
			foreach (JsonData m in clan.Where(m => long.Parse(m["id"].ToString()) > from || ids.Contains(m["id"].ToString())))
			{
				JsonData copy = JsonMapper.ToObject(m.ToJson());
				copy["isSelf"] = Owns(caller, m);
				answer["messages"].Add(copy);
			}
			return answer;
		}
	}
}
