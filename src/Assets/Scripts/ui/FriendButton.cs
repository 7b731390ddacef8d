/*
 * Drives one entry in a friend list. SetupWithFriendData fills the name, wins and action labels,
 * and wires the button message and drag cameras according to the friend type. It stores the
 * friend's id, which Start or ReloadPicture then uses to download a profile picture in a
 * coroutine. UnloadAssets destroys a downloaded texture once textureLoaded marks one as present.
 */
using UnityEngine;
using System.Collections;

public class FriendButton : MonoBehaviour
{
		[HideInInspector]
		public int friendId;
		public UILabel friendNameLabel;
		public UIButtonMessage friendButtonMessage;
		public UITexture friendPicture;
		public UIDragCamera dragCamera;
		[HideInInspector]
		public int sortIndex;
		static Texture2D defaultUnknownTexture;
		public UILabel actionButtonLabel;
		public UILabel winsLabel;
		public FacebookFriend facebookFriend;
		public GameObject actionButton;
		public bool textureLoaded = false;

		[HideInInspector]
		public string friendFacebookId = string.Empty;

		/// <summary>
		/// The picture's initial texture is stored in a static field shared by all buttons, so
		/// ReloadPicture can put it back while a new download runs.
		/// </summary>
		void Start ()
		{
				if (friendPicture != null) {
						defaultUnknownTexture = friendPicture.mainTexture as Texture2D;
				}

				// A picture is requested in Start only when SetupWithFriendData or the inspector
				// has already supplied a non-empty id.
				if (friendFacebookId != null && friendFacebookId.Length > 0) {
						StartCoroutine (LoadPicture ());
				}
		}

		public void ReloadPicture ()
		{
				UnloadAssets ();
				friendPicture.mainTexture = defaultUnknownTexture;
				StartCoroutine (LoadPicture ());
		}

		/// <summary>
		/// Coroutine. If the download reports an error, the current texture stays in place and
		/// textureLoaded is not set.
		/// </summary>
		IEnumerator LoadPicture ()
		{
				WWW www = new WWW ("http://graph.facebook.com/" + friendFacebookId + "/picture?type=large&width=200&height=200");
				yield return www;
				if (www.error == null) {
						friendPicture.material = new Material (Shader.Find ("Unlit/Transparent Colored"));
						friendPicture.material.mainTexture = www.texture;
						textureLoaded = true;
				}
		}

		public void UnloadAssets ()
		{
				// The flag limits destruction to a texture that LoadPicture created, so the shared
				// default texture is left alone.
				if (textureLoaded) {
						Destroy (friendPicture.material.mainTexture);
						textureLoaded = false;
				}
		}

		public void SetupWithFriendData (FacebookFriend in_facebookFriend, GameObject in_messageTarget, UIDraggableCamera in_draggableCamera, FacebookFriend.FriendType in_friendTypeOverride)
		{
				// Invalid means "no override": the friend's own type is used. For example, a
				// NonPlayingFriend passed with a PlayingFriend override is set up as a playing
				// friend.
				FacebookFriend.FriendType friendTypeToReplicate = in_friendTypeOverride == FacebookFriend.FriendType.Invalid ? in_facebookFriend.friendType : in_friendTypeOverride;

				facebookFriend = in_facebookFriend;
				friendButtonMessage.target = in_messageTarget;
				dragCamera.draggableCamera = in_draggableCamera;
				// Any type other than these two leaves functionName and the wins label unchanged,
				// yet the next check still gives it the Invite text.
				if (friendTypeToReplicate == FacebookFriend.FriendType.PlayingFriend) {
						friendButtonMessage.functionName = "OnChallengeFriendButton";
						winsLabel.gameObject.SetActive (true);
						winsLabel.text = string.Format (Localization.instance.Get ("Label_Wins"), in_facebookFriend.wins.ToString ());
				} else if (friendTypeToReplicate == FacebookFriend.FriendType.NonPlayingFriend) {
						friendButtonMessage.functionName = "OnInviteFriendButton";
						winsLabel.gameObject.SetActive (false);
				}
				if (friendTypeToReplicate == FacebookFriend.FriendType.PlayingFriend) {
						actionButtonLabel.text = Localization.instance.Get ("Button_Play");
				} else {
						actionButtonLabel.text = Localization.instance.Get ("Button_Invite");
				}

				friendId = in_facebookFriend.userId;
				friendFacebookId = in_facebookFriend.facebookId;
				friendNameLabel.text = in_facebookFriend.NameToDisplay (22);
				// Also covers inactive children, so hidden parts of the button drag the same
				// camera.
				SetupDragCameraOnChildren (in_draggableCamera);
		}

		void SetupDragCameraOnChildren (UIDraggableCamera in_draggableCamera)
		{
				UIDragCamera[] dragCameras = transform.GetComponentsInChildren<UIDragCamera> (true);
				foreach (UIDragCamera dragCamera in dragCameras) {
						dragCamera.draggableCamera = in_draggableCamera;
				}
		}
}
