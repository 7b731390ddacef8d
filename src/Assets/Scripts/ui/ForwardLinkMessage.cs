/*
 * Relays an onLinkClicked message, with its sender, to the target object.
 */
using UnityEngine;

public class ForwardLinkMessage : MonoBehaviour
{
		public GameObject target;

		void onLinkClicked (GameObject senderGo)
		{
				target.SendMessage ("onLinkClicked", senderGo, SendMessageOptions.DontRequireReceiver);
		}
}
