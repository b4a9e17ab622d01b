/*
 * Popups for choosing a registration provider and for signing in or registering by email.
 * SelectRegTypePopup builds one button per available provider from a prototype, closes, and
 * reports the pick, or null on close, through onResult. EmailPopup holds the shared fields and an
 * emptiness check that shows a localized error. AuthenticateEmailPopup closes and hands its
 * callback a pending sign-in request. RegisterEmailPopup instead waits for registration and
 * Player.Login itself and stays open to show an error when they fail.
 */
using System;
using System.Collections;
using System.Linq;
using BravelandOnline.Core;
using RalteNex;
using UnityEngine.UI;

namespace BravelandOnline
{
	public class InvalidCredentialsPopup : Popup { }

	/// <summary>A button per available provider; closing picks none.</summary>
	public class SelectRegTypePopup : Popup
	{
		public PPSpriteButton closeButton;
		public PPSpriteButton providerButtonPrototype;
		public RegType type;
		public RegisterProvider provider;
		public Action<SelectRegTypePopup> onResult;

		protected override void OnConfigure()
		{
			closeButton.Tap = b => Pick(null);
			// The ids come from RegisterProvider's available list. Each button is named by the
			// provider's trackingCode, so a tap by object name can reach it.
			for (int i = 0; i < RegisterProvider.GetCountAvailableProvider(); i++)
			{
				RegisterProvider p = RegisterProvider.GetRegisterProvider(RegisterProvider.GetIdAvailableProvider(i));
				PPSpriteButton button = Instantiate(providerButtonPrototype);
				button.name = p.trackingCode;
				button.transform.SetParent(transform, false);
				button.gameObject.SetActive(true);
				// p is declared inside the loop, so each lambda captures its own provider rather
				// than the last one.
				button.Tap = b => Pick(p);
			}
		}

		/// <summary>
		/// A null provider means the popup was closed without a choice. The popup closes before the
		/// callback runs, so the callback can open another popup.
		/// </summary>
		void Pick(RegisterProvider p)
		{
			provider = p;
			Close();
			onResult?.Invoke(this);
		}
	}

	/// <summary>The email fields of the account popups; an empty one is told on the popup.</summary>
	public class EmailPopup : Popup
	{
		public InputField nameField;
		public InputField emailField;
		public InputField passwordField;
		public PPTextMesh errorText;
		public PPSpriteButton cancelButton;

		public string nameInput { get { return nameField.text; } }
		public string emailInput { get { return emailField.text; } }
		public string passwordInput { get { return passwordField.text; } }

		protected bool Filled(params string[] fields)
		{
			// Null and empty both count as missing. When every field is filled, the error text is
			// cleared, so a stale message disappears on the next valid try.
			bool filled = fields.All(f => !string.IsNullOrEmpty(f));
			errorText.text = filled ? "" : Localization.GetMessage("EmailPopup.EmptyField");
			return filled;
		}
	}

	/// <summary>Sign-in with email and password; in check mode a new account can be asked for instead.</summary>
	public class AuthenticateEmailPopup : EmailPopup
	{
		public PPSpriteButton loginButton;
		public PPSpriteButton registerButton;
		public Action<AuthenticateEmailPopup, RemoteRequestAuth> onLogin;
		public Action<AuthenticateEmailPopup, RemoteRequestAuth> onRegister;
		public Action<AuthenticateEmailPopup> onCancel;

		/// <summary>
		/// Check mode is stored as the register button's visibility, so hiding that button outside
		/// this property also changes the mode.
		/// </summary>
		public bool checkMode
		{
			get { return registerButton.gameObject.activeSelf; }
			set { registerButton.gameObject.SetActive(value); }
		}

		public void Configure(string email) { emailField.text = email ?? ""; }

		protected override void OnConfigure()
		{
			// Each configure starts out of check mode; a caller that wants it must set checkMode
			// afterwards.
			checkMode = false;
			loginButton.Tap = b =>
			{
				if (!Filled(emailInput, passwordInput))
					return;
				Close();
				// The request is passed on still working, with no previous session. The callback
				// must poll its status or run Player.Login before reading the result.
				onLogin?.Invoke(this, Remote.current.AuthenticateEmail(emailInput, passwordInput, null));
			};
			registerButton.Tap = b =>
			{
				if (!Filled(nameInput, emailInput, passwordInput))
					return;
				Close();
				// The callback receives a null request here, so it must not wait on one.
				onRegister?.Invoke(this, null);
			};
			cancelButton.Tap = b =>
			{
				Close();
				onCancel?.Invoke(this);
			};
		}
	}

	/// <summary>Registers the email: the server binds it to the signed-in account, or makes a new
	/// email account, and the answer signs the player in.</summary>
	public class RegisterEmailPopup : EmailPopup
	{
		public PPSpriteButton registerButton;
		public Action<RegisterEmailPopup, RemoteRequestAuth> onRegister;
		public Action<RegisterEmailPopup> onCancel;

		protected override void OnConfigure()
		{
			registerButton.Tap = b =>
			{
				if (Filled(nameInput, emailInput, passwordInput))
					StartCoroutine(RegisterCoroutine());
			};
			cancelButton.Tap = b =>
			{
				Close();
				onCancel?.Invoke(this);
			};
		}

		IEnumerator RegisterCoroutine()
		{
			// Disabling the button stops a second tap from sending another registration while this
			// one is pending.
			registerButton.IsEnabled = false;
			using (RemoteRequestAuth request = Remote.current.RegisterEmail(nameInput, emailInput, passwordInput))
			{
				// Login waits for the request's answer, takes the session and the account from it,
				// and saves the cache before it reports a result.
				IPlayerLoginOperation login = Player.current.Login(request);
				while (login.MoveNext())
					yield return login.Current;
				// The button is enabled again before the result is checked, so after a failure the
				// player can correct the fields and retry.
				registerButton.IsEnabled = true;
				if (login.Result != PlayerLoginResult.Success)
				{
					// Only the server code "email_taken" gets its own message; every other
					// failure, offline included, shows the generic one.
					errorText.text = Localization.GetMessage(request.error?.code == "email_taken" ? "EmailPopup.EmailTaken" : "EmailPopup.CantRegister");
					yield break;
				}
				Close();
				onRegister?.Invoke(this, request);
			}
		}
	}
}
