/*
 * Links an OnlineChallenge to a list element through ChallengeLinked, which reads and writes one
 * private field without checks.
 */
using UnityEngine;

public class OnlineChallengeElemOnList : MonoBehaviour {
    private OnlineChallenge onlineChallenge;
    void Start () {
	}
	
	void Update () {
	}

    public OnlineChallenge ChallengeLinked
    {
        get
        {
            return onlineChallenge;
        }
            set
        {
            onlineChallenge = value;
        }
    }
}
