/*
 * Each time the object is enabled, it rewinds every tweener on it and plays each one forward from
 * the start.
 */
using UnityEngine;

public class ResetTweensOnActivate : MonoBehaviour {

	private void OnEnable(){
		UITweener[] tweens = GetComponents<UITweener>();
		for(int i = 0; i < tweens.Length; i ++){
			tweens[i].Reset();
			tweens[i].Play(true);
		}
	}
	
}
