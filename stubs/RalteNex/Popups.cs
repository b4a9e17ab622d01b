// Working replacement of the studio's UI framework (RalteNex), written from its callers in the
// game: popups spawned from prefabs that the host registers under Prefabs/.
using System;
using System.Collections;
using UnityEngine;

namespace RalteNex
{
	public class PopupBase : MonoBehaviour
	{
		public static int popupsCount;
	}

	public class Popup : PopupBase
	{
		bool _counted;

		/// <summary>Clones the prototype, shows it, counts it and runs the configure hooks.</summary>
		public static Popup Spawn(Popup prototype)
		{
			Popup popup = Instantiate(prototype);
			popup.gameObject.SetActive(true);
			popup._counted = true;
			popupsCount++;
			popup.OnPreConfigure();
			popup.OnConfigure();
			return popup;
		}

		protected static T Create<T>(string text) where T : Popup
		{
			var popup = (T)Spawn(Resources.Load<T>("Prefabs/" + typeof(T).Name));
			popup.GetComponentsInChildren<PPTextMesh>()[0].text = text;
			return popup;
		}

		/// <summary>Hides the popup at once; it is destroyed after its closing animation.</summary>
		public void Close()
		{
			if (!gameObject.activeSelf)
				return;
			gameObject.SetActive(false);
			Destroy(gameObject, 0.25f);
		}

		public void CloseHandler(PPButtonBase button) { Close(); }

		protected virtual bool CheckLoading() { return false; }
		protected virtual void OnPreConfigure() { }
		protected virtual void OnConfigure() { }

		void OnDestroy()
		{
			if (_counted)
				popupsCount--;
			_counted = false;
		}
	}

	public class AlertPopup : Popup
	{
		public PPTextMesh text;
		public PPSpriteButton okButton;
		public Action<AlertPopup> onClose;

		public static AlertPopup Create(string text)
		{
			var popup = Create<AlertPopup>(text);
			popup.okButton.Tap = b =>
			{
				popup.Close();
				popup.onClose?.Invoke(popup);
			};
			return popup;
		}
	}

	public enum PromptPopupResult { None, Yes, No }

	public class PromptPopup : Popup
	{
		public PPTextMesh text;
		public PPSpriteButton yesButton;
		public PPSpriteButton noButton;
		public PPSpriteButton closeButton;
		public PromptPopupResult result;
		public Action<PromptPopup> onResult;

		public static PromptPopup Create(string text, float width, float height)
		{
			var popup = Create<PromptPopup>(text);
			popup.yesButton.Tap = b => popup.Answer(PromptPopupResult.Yes);
			popup.noButton.Tap = b => popup.Answer(PromptPopupResult.No);
			popup.closeButton.Tap = b => popup.Answer(PromptPopupResult.None);
			return popup;
		}

		/// <summary>A prompt that closes itself, unanswered, after the given seconds.</summary>
		public static PromptPopup Create(float seconds, string text)
		{
			var popup = Create(text, 1f, 1f);
			popup.StartCoroutine(popup.CloseAfter(seconds));
			return popup;
		}

		IEnumerator CloseAfter(float seconds)
		{
			yield return new WaitForSeconds(seconds);
			Answer(PromptPopupResult.None);
		}

		void Answer(PromptPopupResult answer)
		{
			result = answer;
			Close();
			onResult?.Invoke(this);
		}
	}

	public class LoadingPopup : Popup
	{
		public PPTextMesh text;

		public static LoadingPopup Create(string text, float width, float height)
		{
			return Create<LoadingPopup>(text);
		}
	}
}
