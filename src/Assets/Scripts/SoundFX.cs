/*
 * Plays the assigned clip at half volume whenever an object on the Car layer enters this trigger.
 */
using UnityEngine;

public class SoundFX : MonoBehaviour {

    public AudioClip soundFX;

	int carLayer;

	void Awake()
	{
		carLayer = LayerMask.NameToLayer("Car");
	}


    void OnTriggerEnter(Collider other)
    {
		if(other.gameObject.layer == carLayer)
		{
	        NGUITools.PlaySound(soundFX, 0.5f);
		}
    }

}
