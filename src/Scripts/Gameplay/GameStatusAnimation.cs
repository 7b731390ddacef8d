/*
 * Plays the legacy Animation clip mapped to GameManager's current game status. Each frame it
 * checks whether the status changed, and only then looks up the first matching entry in
 * gameStatusAnims.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GameStatusAnimation : MonoBehaviour {
	
	[Serializable]
	public class GameStatusAnimDef {
		public GameStatus	gameStatus;
		public string		animation;
	}
	
	private string currentAnimation = string.Empty;
	private Animation cachedAnimation;
	private GameStatus previousGameStatus;
	
	public List<GameStatusAnimDef> gameStatusAnims;
	
	void Start() {
		cachedAnimation = animation;
	}
	
	private string GetAnimForGameStatus() {
		var def = gameStatusAnims.Find( x => x.gameStatus == GameManager.Instance.gameStatus );
		return def == null ? string.Empty : def.animation;
	}
	
	void Update() {
		if (previousGameStatus != GameManager.Instance.gameStatus) {
			previousGameStatus = GameManager.Instance.gameStatus;
			string anim = GetAnimForGameStatus();
			if (anim != currentAnimation) {
				// A status with no entry maps to the empty string, which stops playback instead of
				// playing a clip.
				if (anim == string.Empty) {
					cachedAnimation.Stop();
				} else {
					cachedAnimation.Play(anim);
				}
				currentAnimation = anim;
			}
		}
	}
}
