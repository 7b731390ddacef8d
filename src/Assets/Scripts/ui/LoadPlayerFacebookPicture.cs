/*
 * Keeps the picture matched to the server's current user. Each frame it reloads when the user's id
 * changes, and it resets to the default once when the user signs out.
 */
using UnityEngine;

public class LoadPlayerFacebookPicture : LoadFacebookPicture
{
		bool hadUser = false;

		void Update ()
		{
				if (GameServer.Instance.CurrentUser == null) {
						// hadUser makes the reset happen once per sign-out, not every frame while
						// no user is present.
						if (hadUser) {
								facebookId = string.Empty;
								ReloadPicture ();
								hadUser = false;
						}
						return;
				}

				if (facebookId != GameServer.Instance.CurrentUser.facebookId) {
						facebookId = GameServer.Instance.CurrentUser.facebookId;
						ReloadPicture ();
				}
				hadUser = true;
		}
}
