/*
 * When none of the three named manager objects exist, it sets single-level mode during play and
 * applies LevelCollisionSimplifier, in edit mode too.
 */
using UnityEngine;

[ExecuteInEditMode]
public class CheckForGameManager : MonoBehaviour
{
    void Start()
    {
        if(GameObject.Find("GameManager") == false && GameObject.Find("FirstDesignerGameManager") == false && GameObject.Find("SecondDesignerGameManager") == false)
        {
            if (Application.isPlaying)
            {
                GameManager.Instance.singleLevelMode = true;
            }

            LevelCollisionSimplifier.InstanceIfNotPresentOn(gameObject);
        }
    }
}
