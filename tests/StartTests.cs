/*
 * Checks a first start: the lobby opens on panel1 only, shows the email icon and version 1.0.0,
 * and plays a city track.
 */
using BravelandOnline.Core;
using RalteNex;
using Xunit;

public class StartTests : GameTest
{
	[Fact]
	public void NewPlayerOpensTheLobbyOnItsFirstPanel()
	{
		Scene("lobby");
		See("panel1");
		string look = host.Look();
		Assert.Contains("(icon_email)", look);
		Assert.Contains("versionLabel: v1.0.0", look);
		Assert.DoesNotContain("panel2", look);
		Assert.Contains(PPSoundManager.current.music, Tables.CityMusic);
	}
}
