/*
 * Runs the faction-choice scene for a new game. Start waits for the player and textures to load,
 * then binds the three faction buttons. StartNewGame starts the game locally, requests a new game
 * from the server, logs in with that response, and stores its token. It then runs the register
 * provider chosen earlier through s_idProvider, saves the cache, and loads the opening comic. Any
 * server or login failure shows a popup that returns to the lobby.
 */
using System.Collections;
using UnityEngine;
using LitJson;
using BravelandOnline.Core;
using RalteNex;

namespace BravelandOnline
{
	public class NewGameScreen : SingletonBehaviour<NewGameScreen>
	{
		public PPBackgroundArea background;
		public InvalidCredentialsPopup invalidCredentialsPrototype;
		public PPButtonBase knightsButton;
		public PPButtonBase academyButton;
		public PPButtonBase piratesButton;
		/// <summary>
		/// Set by the screen that opens this scene (the lobby sets 0 for guests). It is read once
		/// by StartNewGame and reset to 0.
		/// </summary>
		public static int s_idProvider = 0;

		protected override void DoAwake()
		{
			if(!Player.current.isLoaded)
			{
                LoaderScreen.InitializeGame();
			}
		}

		private IEnumerator Start()
		{
            PPSoundManager.current.PlayMusic(Tables.CityMusic[UnityEngine.Random.Range(0, Tables.CityMusic.Length)]);
            PlatformExtrasManager.current.LogSuccessfulTutorial("start_tutorial");
			Loader loader = Loader.FinishLoading();
			ConfigureBackground(GetComponent<Camera>().orthographicSize);
			while (!Player.current.isLoaded)
				yield return null;
			
			yield return null;

			while(PPTextureManager.current.isLoading)
				yield return null;

			loader.Hide();
			
			// Each tap starts its own coroutine; StartNewGame disables all three buttons at once
			// so a second faction can't be started.
			knightsButton.Tap = (b) => StartCoroutine(StartNewGame(CreatureFaction.Knights));
			academyButton.Tap = (b) => StartCoroutine(StartNewGame(CreatureFaction.Northern));
			piratesButton.Tap = (b) => StartCoroutine(StartNewGame(CreatureFaction.Pirates));
		}

		IEnumerator StartNewGame(CreatureFaction faction)
		{
			knightsButton.IsEnabled = false;
			academyButton.IsEnabled = false;
			piratesButton.IsEnabled = false;
			LoadingPopup loader = LoadingPopup.Create(RalteNex.Localization.GetMessage("NewGameScreen.Connection"), 0.5f, 1f);
			Player player = Player.current;

			// The local game is started before the server request; the enumerator's values are
			// re-yielded so its waits still apply.
			IEnumerator plr = player.StartNewGame(faction);
			while (plr.MoveNext())
				yield return plr.Current;

			using (RemoteRequestAuth request = Remote.current.NewGame(faction))
			{
				while (request.status == RemoteRequestStatus.Working)
					yield return null;

				if (request.error != null)
				{
					loader.Close();
					// A version_conflict error gets a force-update message and any other error a
					// generic one. Both send the player back to the lobby when the popup closes.
					if (request.error.code == "version_conflict")
						AlertPopup.Create(RalteNex.Localization.GetMessage("NewGameScreen.ForceUpdate")).onClose = pop => Loader.LoadLevel("lobby");
					else
						AlertPopup.Create(RalteNex.Localization.GetMessage("NewGameScreen.CantStartNewGame")).onClose = pop => Loader.LoadLevel("lobby");
						
					yield break;
				}
					
				IPlayerLoginOperation login = player.Login(request);
				while (login.MoveNext())
					yield return login.Current;

				if (login.Result != PlayerLoginResult.Success)
				{
					// Logs out without removing data before the error popup, which reloads the
					// lobby on close.
					var e = player.Logout(RemoveMode.None);
                    while (e.MoveNext())
                        yield return null;


					LobbyScreen.ShowError(login.Result == PlayerLoginResult.UpdateRequired ? LobbyScreen.ErrorUpdateRequired : LobbyScreen.ErrorCantLogin, () => Loader.LoadLevel("lobby"));
					yield break;
				}
					

				// The token is read inside the using block, while the request is not yet disposed.
				player.cache.remoteToken = request.result.String("token");
			}
			PlatformExtrasManager.current.TrackNewGame();
            RegisterProvider provider = RegisterProvider.GetRegisterProvider(s_idProvider);
            RegisterProviderOperation result = provider.NewGame(this);
            // Reset right after use so a later new game falls back to provider 0 unless another
            // screen sets it.
            s_idProvider = 0;
			while (!result.IsCompleted)
				yield return null;

            if (!result.IsSuccessful)
            {
                loader.Close();
            }

            // The cache is saved, and the save awaited, before the comic scene loads.
            ISaveManagerResult save = SaveManager.current.SaveCache(player);
            while (!save.IsCompleted)
                yield return null;

			Loader.LoadLevel("comics_start");
		}

		/// <summary>
		/// Same cropping as the lobby: for a view wider than the image, only the central relHeight
		/// band of the image is used.
		/// </summary>
		private void ConfigureBackground(float newSize)
		{
			float cameraRatio = GetComponent<Camera>().aspect;

			Vector2 bgSize = background.size;
			float bgRatio = bgSize.x / bgSize.y;

			float height = 2f * newSize + 2f;
			float width = 2f * cameraRatio * newSize + 2f;


			if (cameraRatio > bgRatio)
			{
				float relHeight = bgRatio / cameraRatio;
				background.uvArea = new Rect(0, 0.5f * (1f - relHeight), 1f, relHeight);
			}
			else
			{
				float relWidth = cameraRatio / bgRatio;
				background.uvArea = new Rect(0.5f * (1f - relWidth), 0, relWidth, 1f);
			}

			background.backgroundSize = new Vector2(width, height);
		}
	}
	
}
