/*
 * Exposes a destination point in the Inspector; the OnEnable and Update bodies are empty.
 */
using UnityEngine;

public class OnEnableAnimation : MonoBehaviour 
{
    #region Public properties
    public Vector3 destination;
    #endregion

    void OnEnable ()
    {
    }
	
    void Update () 
    {
    }
}
