// Working replacement of the studio's UI framework (RalteNex), written from its callers in the
// game: buttons, text, sprites and the texture and sound managers. Sound is a device: the manager
// records and logs the track it would play.
using System;
using System.Collections;
using UnityEngine;

namespace RalteNex
{
	public class PPButtonBase : MonoBehaviour
	{
		public Action<PPButtonBase> Tap;
		public bool IsEnabled = true;
		public bool ShouldReceiveInput = true;
		public GameObject ObjectReference;

		/// <summary>What the input calls on a tap; a disabled button takes none.</summary>
		public bool OnTap()
		{
			if (!IsEnabled || !ShouldReceiveInput || Tap == null)
				return false;
			Tap(this);
			return true;
		}
	}

	public class PPSpriteButton : PPButtonBase { }

	public class PPTextMesh : MonoBehaviour
	{
		public string text = "";
		public Color color = Color.white;
		public float opacity = 1f;
	}

	public class PPSprite : MonoBehaviour
	{
		public string sprite = "";
		public float opacity = 1f;
		public void Play(string name) { sprite = name; }
	}

	public class PPOpacityController : MonoBehaviour
	{
		public float opacity = 1f;
	}

	public class PPBackgroundArea : MonoBehaviour
	{
		public Vector2 size = new Vector2(4f, 3f);
		public Rect uvArea = new Rect(0f, 0f, 1f, 1f);
		public Vector2 backgroundSize;
	}

	public class PPSpriteBundle : MonoBehaviour
	{
		public bool isLoaded;
		public void Preload() { isLoaded = true; }
	}

	public class PPTextureManager : GlobalSingleton<PPTextureManager>
	{
		public bool isLoading;
	}

	public class PPSoundManager : GlobalSingleton<PPSoundManager>
	{
		public string music;

		public void PlayMusic(string name)
		{
			music = name;
			Debug.Log("music " + name);
		}
	}

	/// <summary>Spins its transform about z while enabled.</summary>
	public class Rotation : MonoBehaviour
	{
		public float degreesPerSecond = 360f;
		float _angle;

		IEnumerator Start()
		{
			while (true)
			{
				if (enabled)
				{
					_angle += degreesPerSecond * Time.deltaTime * (float)Math.PI / 180f;
					transform.localRotation = new Quaternion(0f, 0f, (float)Math.Sin(_angle / 2), (float)Math.Cos(_angle / 2));
				}
				yield return null;
			}
		}
	}
}
