/*
 * Runs the lobby scene. Start consumes the error code and logout mode that the static Logout
 * stored before reloading this scene, waits for the player to load, and performs any pending
 * logout. It then shows one of three panels for the account state and wires the buttons. Every
 * button handler and popup callback checks _isProcessing, which WaitForOperation sets while a
 * register-provider operation runs. The static ShowError turns error codes into popups and is also
 * called from other screens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BravelandOnline.Core;
using RalteNex;

namespace BravelandOnline
{
	public class LobbyScreen: SingletonBehaviour<LobbyScreen>
	{
		private const int SizeIcon = 30;
		private const int Indent = 10;
		
		public const string ErrorWipe = "wipe_server";
		public const string ErrorVKUnknown = "vk_unknown";
		public const string ErrorFBUnknown = "fb_unknown";
		public const string ErrorVKDisconnected = "vk_disconnected";
		public const string ErrorFBDisconnected = "fb_disconnected";
		public const string ErrorNotAuthenticated = "not_authenticated";
		public const string ErrorInvalidRegistration = "invalid_registration";
		public const string ErrorCantContinue = "cant_continue";
		public const string ErrorCantLogin = "cant_login";
		public const string ErrorUpdateRequired = "update_required";
		public const string ErrorPreviousSession = "prev_session";
		
		/// <summary>
		/// Read and cleared by the next Start; a null or empty value means no error to show.
		/// </summary>
		public static string error = null;
		
		
		public PPBackgroundArea background;
		public PPSpriteButton playAsGuest;
		public PPSpriteButton playAsVK;
		public PPSpriteButton play;
		public PPSpriteButton register;
		public PPSpriteButton logout;
		public PPSpriteButton continuee;
		public PPTextMesh nameText;
		public PPSpriteButton contLogout;

		public InvalidCredentialsPopup invalidCredentialsPrototype;
        public SelectRegTypePopup _selectRegTypePopupPrototype;
		public AuthenticateEmailPopup _changeUserProfilePopupPrototype;
		public RegisterEmailPopup _registerUserProfilePopupPrototype;

        public GameObject panel1;
        public GameObject panel2;
        public GameObject panel3;

        public PPTextMesh versionLabel;
		public Transform center;
		public PPSprite iconPrototype;
		public PPSpriteButton Language;
	
		/// <summary>
		/// Set by WaitForOperation and WaitForRelogin; while true, button taps and the automatic
		/// registration offer are ignored.
		/// </summary>
		private bool _isProcessing = false;

		public static bool sOfferRegistration = false;
        public static bool sJoinGroup { get; set; }
		/// <summary>
		/// Logout mode handed from the static Logout to the next Start, which resets it to None
		/// after reading it.
		/// </summary>
		static RemoveMode s_logout = RemoveMode.None;
		#region Lobby events

		/// <summary>
		/// Stores the mode and error in statics and reloads the lobby, so the new LobbyScreen's
		/// Start performs the logout and shows the error once.
		/// </summary>
		public static void Logout(RemoveMode mode, string errorCode)
		{
			s_logout = mode;
			error = errorCode.IfEmpty(null);
			Loader.LoadLevel("lobby");
		}

		/// <summary>
		/// Lets the lobby be opened without the normal startup path; Start then waits until
		/// Player.current.isLoaded becomes true.
		/// </summary>
		protected override void DoAwake()
		{
			if (!Player.current.isLoaded)
			{
                LoaderScreen.InitializeGame();
			}
		}

		private IEnumerator Start()
		{
            // Random.Range with int bounds excludes the upper bound, so the index is always within
            // CityMusic.
            PPSoundManager.current.PlayMusic(Tables.CityMusic[UnityEngine.Random.Range(0, Tables.CityMusic.Length)]);     
			// The statics are copied and cleared before any yield, so a later reload of the lobby
			// won't show the same error or run the same logout again.
			string error = LobbyScreen.error;
			LobbyScreen.error = null;
			RemoveMode logout = s_logout;
			s_logout = RemoveMode.None;
			// The loader stays visible until loader.Hide() below, which runs after every button
			// handler is assigned.
			var loader = Loader.FinishLoading();
			ConfigureBackground(GetComponent<Camera>().orthographicSize);
			versionLabel.text = GameConfig.GetVersionString();
			while (!Player.current.isLoaded)
				yield return null;

			bool prevSession = error == ErrorPreviousSession;

			// Any error except prev_session forces a SaveDelete logout when no mode was requested;
			// prev_session keeps the session so the player can choose to continue it.
			if(!string.IsNullOrEmpty(error) && !prevSession && logout == RemoveMode.None)
				logout = RemoveMode.SaveDelete;

			if(logout != RemoveMode.None)
			{
				// The nested logout enumerator is stepped by hand, and each value is re-yielded so
				// Unity still honours its waits.
				var e = Player.current.Logout(logout);
				while (e.MoveNext())
					yield return e.Current;
			}


			if (!string.IsNullOrEmpty(error))
			{
				ShowError(error);
				error = null;
			}

            // With no remote token and registerType 0, the first-start panel with provider icons
            // is shown. A guest who has a token and is online gets panel2. Everyone else
            // (registered, or offline) gets panel3 with their name.
            if (string.IsNullOrEmpty(Player.current.cache.remoteToken) && (Player.current.cache.registerType == 0))
            {
                panel1.SetActive(true);
                int count = RegisterProvider.GetCountAvailableProvider();
                // Centres the row of icons on x = 0. With 3 providers: -(15*2) - (1*10) = -40,
                // then -40, 0, 40 with the 40 step below. The integer division (count-1)/2 makes
                // the offset exact only for odd counts.
                var pos = new Vector2((-(SizeIcon / 2) * (count - 1)) - (((count-1) / 2) * Indent), 0);

    
                for (int i = 0; i < count; i++)
                {
                    // One icon per available provider, each placed 40 units (SizeIcon + Indent)
                    // right of the previous one.
                    PPSprite icon = Instantiate(iconPrototype);
                    int id = RegisterProvider.GetIdAvailableProvider(i);
                    icon.Play(RegisterProvider.GetIcon(id));
                    icon.gameObject.SetActive(true);
                    icon.transform.AttachTo(center, pos);
                    pos.x += (SizeIcon + Indent);
                }
            }
            else if ((Player.current.cache.registerType == 0) && Player.current.isOnline)
            {
                panel2.SetActive(true);
            }
            else
            {
                panel3.SetActive(true);
                if (Player.current.cache.registerType == 0)
                {
                    nameText.color = CommonUI.current.negativeColor;
                    nameText.text = RalteNex.Localization.GetMessage("LobbyScreen.Guest");
                }
                else
                {
                    nameText.text = Player.current.cache.name.ScaleStringWidth(20);
                }

                // With no remote session token, and not resuming a previous session, the account's
                // provider runs its pre-continue step. Its completion is tracked by
                // WaitForOperation.
                if (!prevSession && string.IsNullOrEmpty(Remote.current.remoteSessionToken))
                {
                    RegisterProvider provider = RegisterProvider.GetRegisterProvider(Player.current.cache.registerType);
                    StartCoroutine(WaitForOperation(provider.BeforeContinueGame(this)));
                }
            }
            
            yield return null;
			
			while(PPTextureManager.current.isLoading)
				yield return null;

            // Choosing guest resets NewGameScreen.s_idProvider to 0 before loading the license
            // scene, so the new game later uses provider 0.
            playAsGuest.Tap = (b) =>
           {
               if (_isProcessing == false)
               {
				   NewGameScreen.s_idProvider = 0;
                   Loader.LoadLevel("license_game");
               }
           };
            
            playAsVK.Tap = (b) =>
            {
                if (_isProcessing == false)
                {
                    SelectRegType(RegType.NewGame);
                }
            };

			// When online, play goes straight to the main scene. Otherwise it first runs the
			// provider's ContinueGame and leaves the next step to that operation.
			play.Tap = (b) =>
			{                                                    
				if (_isProcessing == true)
					return;
				
                if (Player.current.isOnline)
                {
                    Loader.LoadLevel("main");
                    return;
                }
				RegisterProvider p = RegisterProvider.GetRegisterProvider(Player.current.cache.registerType);
				StartCoroutine(WaitForOperation(p.ContinueGame(this)));
			}; 

			register.Tap = (b) =>
			{
				if (_isProcessing == false)
				{
					SelectRegType(RegType.Register);
				}
			};
			
			this.logout.Tap = OnLogoutTap;

			// Does the same as play, but skips the call when no provider is found for the
			// registerType.
			continuee.Tap = (b) =>
			{
				if (_isProcessing == true)
					return;

				if (!Player.current.isOnline)
				{
					RegisterProvider p = RegisterProvider.GetRegisterProvider(Player.current.cache.registerType);
					if(p != null)
						StartCoroutine(WaitForOperation(p.ContinueGame(this)));
					return;
				}
				Loader.LoadLevel("main");
			};
			
			contLogout.Tap = OnLogoutTap;

			yield return loader.Hide();

            // Asks the player to keep new display settings. Declining, a destroyed prompt (Unity's
            // null check on !prompt), or 15 seconds without an answer reverts them; only an
            // explicit Yes confirms.
            if (ChangeResolutionScreen.shouldConfirm)
            {
                var prompt = PromptPopup.Create(10f, RalteNex.Localization.GetMessage("MainMenu.AcceptNewSettings"));

                const float confirmTime = 15f;

                float time = confirmTime;
                while (true)
                {
                    if (!prompt || prompt.result == PromptPopupResult.No || time <= 0f)
                    {
                        ChangeResolutionScreen.Revert();
                        break;
                    }

                    if (prompt.result == PromptPopupResult.Yes)
                    {
                        ChangeResolutionScreen.Confirm();
                        break;
                    }

                    yield return null;
                    time -= Time.deltaTime;
                }

                yield return null;
                yield return null;
            }
			
			// Guests who are online and flagged to join the group are sent straight to
			// authentication with fixed provider id 2. Otherwise, if a registration offer is
			// flagged, the registration popup is shown unless an operation is already running.
			// Each flag is cleared after use.
			if (sJoinGroup && (Player.current.cache.registerType == 0) && Player.current.isOnline)
			{
				RegisterProvider p = RegisterProvider.GetRegisterProvider(2);
				StartCoroutine(WaitForOperation(p.Authenticate(this, RegType.Register)));
				sJoinGroup = false;
			}
            else if (sOfferRegistration && Player.current.isOnline && (Player.current.cache.registerType == 0) && !_isProcessing)
            {
                SelectRegType(RegType.Register);
                sOfferRegistration = false;
            }
        }
		
		/// <summary>
		/// Shared by the logout and contLogout buttons.
		/// </summary>
		void OnLogoutTap(PPButtonBase obj)
        {
			if (_isProcessing == true)
				return;

            // Guests get two confirmations, each showing Player.current.level, because a full
            // logout discards their progress. Registered players get a single prompt with their
            // name.
            if (Player.current.cache.registerType == 0)
				PromptPopup.Create(string.Format(RalteNex.Localization.GetMessage("LobbyScreen.LostGuestProgress"), Player.current.level), 1f, 1f).onResult = (p) =>
				{
                    if (p.result == PromptPopupResult.Yes)
					    PromptPopup.Create(string.Format(RalteNex.Localization.GetMessage("LobbyScreen.LostGuestProgressAgreement"), Player.current.level), 1f, 1f).onResult = (p2) =>
                        {
                            if (p2.result == PromptPopupResult.Yes)
                                StartCoroutine(LogoutFullCoroutine());
                        };
				};
	        else
		        PromptPopup.Create(string.Format(RalteNex.Localization.GetMessage("LobbyScreen.StopPlayAs"), Player.current.cache.name.ScaleStringWidth(25)), 1f, 1f).onResult = (p) =>
		        {
			        if (p.result == PromptPopupResult.Yes)
				        StartCoroutine(LogoutFullCoroutine());
		        };
		}

		/// <summary>
		/// The popup's onClose wrapper is attached only when a callback is given, so no closure is
		/// created otherwise.
		/// </summary>
		public static void ShowError (string error, System.Action onClose = null)
		{
			if(string.IsNullOrEmpty(error))
				return;
			
			switch (error)
			{
				case ErrorVKDisconnected:
                    AlertPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.VkOff")).onClose =
						(onClose != null) ? (p) => onClose() : (System.Action<AlertPopup>)null;
					break;
				case ErrorFBDisconnected:
					AlertPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.FbOff")).onClose =
						(onClose != null) ? (p) => onClose() : (System.Action<AlertPopup>)null;
					break;
				case ErrorVKUnknown:
					AlertPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.CantSignInWithVk")).onClose =
						(onClose != null) ? (p) => onClose() : (System.Action<AlertPopup>)null;
					break;
				case ErrorFBUnknown:
					AlertPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.CantSignInWithFb")).onClose =
						(onClose != null) ? (p) => onClose() : (System.Action<AlertPopup>)null;
					break;
				case ErrorWipe:
					AlertPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.AccountNotExist")).onClose =
						(onClose != null) ? (p) => onClose() : (System.Action<AlertPopup>)null;
					break;
				case ErrorNotAuthenticated:
					AlertPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.AnotherDeviceEnter")).onClose =
						(onClose != null) ? (p) => onClose() : (System.Action<AlertPopup>)null;
					break;
				case ErrorInvalidRegistration:
					AlertPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.AccountUpdate")).onClose =
						(onClose != null) ? (p) => onClose() : (System.Action<AlertPopup>)null;
					break;
				case ErrorCantContinue:
					AlertPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.CantContinueOfflineSession")).onClose =
						(onClose != null) ? (p) => onClose() : (System.Action<AlertPopup>)null;
					break;
				case ErrorCantLogin:
					AlertPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.CantEnterTheGame")).onClose =
						(onClose != null) ? (p) => onClose() : (System.Action<AlertPopup>)null;
					break;
				case ErrorUpdateRequired:
					// update_required and prev_session get their own popups; both forward onClose.
					CommonUI.current.MakeInvalidVersionPopup(RalteNex.Localization.GetMessage("LobbyScreen.UpdateYourApp"), onClose);
					break;
				case ErrorPreviousSession:
					ContinuePreviousSessionPopup(onClose);
					break;
				default: 
					AlertPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.CantConnect"));
					break;
			}
		}

		/// <summary>
		/// Static so ShowError can call it from any scene. Yes while online loads main and returns,
		/// so onClose is not called. Yes while offline starts the provider's Login on
		/// Player.current.hostBehaviour. This coroutine host is independent of this screen, and
		/// onClose runs after it starts. No just runs onClose.
		/// </summary>
		static void ContinuePreviousSessionPopup(System.Action onClose)
		{
            PromptPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.ContinueWithAnotherDeviceEnter"), 1.05f, 1f).onResult = (p) =>
			{
				if(p.result == PromptPopupResult.Yes)
				{
					if (Player.current.isOnline)
					{
						Loader.LoadLevel("main");
						return;
					}
					else
					{
						RegisterProvider provider = RegisterProvider.GetRegisterProvider(Player.current.cache.registerType);
						LoadingPopup.Create(RalteNex.Localization.GetMessage("LobbyScreen.EnterGame"), 0.5f, 1f);
						Player.current.hostBehaviour.StartCoroutine(WaitForRelogin(provider.Login(Player.current.hostBehaviour)));
					}
					
				}

				if(onClose != null)
					onClose();
			};
		}

		/// <summary>
		/// LobbyScreen.current can be null when called from another scene, hence the check. The
		/// flag is never cleared here because both outcomes load a new scene.
		/// </summary>
		static IEnumerator WaitForRelogin(RegisterProviderOperation operation)
		{
			var lobby = LobbyScreen.current;
			if(lobby)
				lobby._isProcessing = true;

			while(!operation.IsCompleted)
				yield return null;

			if(!operation.IsSuccessful)
				Loader.LoadLevel("lobby");
			else
				Loader.LoadLevel("main");
		}

		/// <summary>
		/// SaveCacheDelete is used here, not the SaveDelete that Start applies for errors. The
		/// lobby is then reloaded from scratch.
		/// </summary>
		IEnumerator LogoutFullCoroutine()
		{
			var e = Player.current.Logout(RemoveMode.SaveCacheDelete);
			while (e.MoveNext())
				yield return e.Current;

			Loader.LoadLevel("lobby");
		}
        
		/// <summary>
		/// The popup returns the chosen provider. The Guest type goes through Authenticate and any
		/// other type through Register. A null provider means nothing is started.
		/// </summary>
		void SelectRegType(RegType type)
		{
			SelectRegTypePopup popup = (SelectRegTypePopup)Popup.Spawn(_selectRegTypePopupPrototype);
			popup.type = type;
			popup.onResult = p =>
			{
				if(p.provider != null)
				{
					if(type == RegType.Guest)
					{
						StartCoroutine(WaitForOperation(p.provider.Authenticate(this, type)));
					} else {
						StartCoroutine(WaitForOperation(p.provider.Register(this, type)));
					}
				}	
			};
		}
		
		/// <summary>
		/// On failure the flag is cleared so the buttons work again. On success it stays true, so
		/// taps remain blocked while the operation's result takes effect.
		/// </summary>
		IEnumerator WaitForOperation(RegisterProviderOperation operation)
		{
			_isProcessing = true;
			while (!operation.IsCompleted)
				yield return null;

			if (!operation.IsSuccessful)
			{
				_isProcessing = false;
			}
		}

		/// <summary>
		/// Reloads whatever scene is active by build index.
		/// </summary>
		public void TryAgain()
		{
			UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex);
		}

		/// <summary>
		/// Crops the background UVs to the camera aspect and sizes it to the view plus one unit per
		/// side. Example: aspect 16/9 (1.778), a 4:3 image (1.333), and orthographicSize 5.
		/// relHeight = 1.333/1.778 = 0.75, so the UV rect is (0, 0.125, 1, 0.75), cropping top and
		/// bottom. The size is 19.78 by 12.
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
		#endregion
	}
}
