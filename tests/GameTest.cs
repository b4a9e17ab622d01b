using System;
using System.IO;
using BravelandOnline.Core;
using GameHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test runs the host's scenes on a fresh data folder and its own server stand-in.</summary>
public abstract class GameTest : IDisposable
{
	protected readonly string data = Directory.CreateTempSubdirectory().FullName;
	protected Host host;

	protected GameTest() { host = new Host(data); }

	/// <summary>Closes the game and opens it again on the same data and server.</summary>
	protected void Restart(GameServer.Server server = null) { host = new Host(data, server ?? host.server); }

	protected void Scene(string name) { Assert.True(host.Until(() => host.scene == name), host.Look()); }
	protected void See(string text) { Assert.True(host.Until(() => host.Look().Contains(text)), host.Look()); }
	protected void Tap(string name) { Assert.True(host.Until(() => host.Tap(name).StartsWith("tapped")), host.Look()); }
	protected void Type(string name, string text) { Assert.True(host.Until(() => host.Type(name, text).StartsWith("typed")), host.Look()); }

	/// <summary>Plays a new game as a guest, up to the intro.</summary>
	protected void NewGuest()
	{
		Scene("lobby");
		Tap("playAsGuest");
		Scene("license_game");
		Tap("knightsButton");
		Scene("comics_start");
	}

	protected void Register(string name, string email, string password)
	{
		Tap("email");
		Type("nameField", name);
		Type("emailField", email);
		Type("passwordField", password);
		Tap("registerButton");
	}

	protected static PlayerCache Cache { get { return Player.current.cache; } }

	public void Dispose()
	{
		host.Dispose();
		Directory.Delete(data, true);
	}
}
