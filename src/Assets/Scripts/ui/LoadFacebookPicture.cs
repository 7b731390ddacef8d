/*
 * Downloads a profile picture for facebookId into a UITexture. Awake builds the size part of the
 * query, and Start captures the default texture and begins a download if an id is set.
 * ReloadPicture resets to the default and fetches again. UnloadAssets destroys a downloaded
 * texture.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Code used to retrieve the user/friend's pictures from facebook instead of keeping them locally
/// </summary>
public class LoadFacebookPicture : MonoBehaviour
{
		public UITexture friendPicture;
		/// <summary>
		/// Shared by every instance and captured only by the first Start that finds it empty, so
		/// later instances do not replace it.
		/// </summary>
		protected static Texture2D defaultTexture;
		[HideInInspector]
		public bool inited = false;
		bool textureLoaded = false;
		[HideInInspector]
		public string facebookId = string.Empty;
		public int imageSize = 100;

		string queryEnd;

		void Awake ()
		{
				// The query is built in Awake, so changes to imageSize after Awake have no effect.
				// With 100 it requests width=100&height=100.
				queryEnd = "/picture?type=large&width=" + imageSize + "&height=" + imageSize;
		}

		void Start ()
		{
				if (friendPicture == null) {
						friendPicture = GetComponent<UITexture> ();
				}

				if (friendPicture != null && defaultTexture == null) {
						defaultTexture = friendPicture.mainTexture as Texture2D;
				}

				inited = true;

				if (!string.IsNullOrEmpty (facebookId)) {
						StartCoroutine (LoadPicture ());
				}
		}

		public void ReloadPicture ()
		{
				// Stops any download still running, so an older response cannot overwrite the
				// picture for the new id.
				StopAllCoroutines ();
				UnloadAssets ();
				friendPicture.mainTexture = defaultTexture;
				// With an empty id the default texture stays in place and nothing is requested.
				if (!string.IsNullOrEmpty (facebookId)) {
						StartCoroutine (LoadPicture ());
				}
		}

		IEnumerator LoadPicture ()
		{
				WWW www = new WWW ("http://graph.facebook.com/" + facebookId + queryEnd);
				yield return www;
				if (www.error == null) {
						friendPicture.material = new Material (Shader.Find ("Unlit/Transparent Colored"));
						friendPicture.material.mainTexture = www.texture;
						textureLoaded = true;
				}
				www.Dispose ();
		}

		public void UnloadAssets ()
		{
				if (textureLoaded) {
						Destroy (friendPicture.material.mainTexture);
						textureLoaded = false;
				}
		}
}
