/*
 * Keeps groups of level objects that are shown one group at a time. Every group is hidden at
 * Start, and ActivateVariationGroup shows one group, by default after hiding the rest.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Start also runs in the editor, so loading the scene there hides every group too.
/// </summary>
[ExecuteInEditMode]
public class LevelVariationObjectsList : MonoBehaviour
{
    public bool editorShowAllGroups;
    public bool editorHideAllGroups;
    public List<LevelVariationGroup> levelVariationGroups = new List<LevelVariationGroup>();

    void Start()
    {
        DeactivateAllVariationGroups();
    }

    public void DeactivateAllVariationGroups()
    {
		foreach (LevelVariationGroup group in levelVariationGroups)
		{
			foreach (GameObject obj in group.gameObjects)
			{
				obj.SetActive(false);
			}
		}
    }

    public void DeactivateVariationGroup(int in_groupIndex)
    {
        if (in_groupIndex >= levelVariationGroups.Count)
        {
            Debug.LogError("Invalid group index. There aren't that many groups : " + in_groupIndex);
        }
        else
        {
            foreach (GameObject obj in levelVariationGroups[in_groupIndex].gameObjects)
            {
                obj.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Hiding happens before the index check, so an out-of-range index still leaves every group
    /// hidden.
    /// </summary>
    public void ActivateVariationGroup(int in_groupIndex, bool in_deactivateOtherGroups = true)
    {
        if (in_deactivateOtherGroups)
        {
            DeactivateAllVariationGroups();
        }

		if (in_groupIndex > levelVariationGroups.Count)
		{
			Debug.LogError("Invalid group index. There aren't that many groups : " + in_groupIndex);
		}
		else if (in_groupIndex < levelVariationGroups.Count)
		{
			foreach (GameObject obj in levelVariationGroups[in_groupIndex].gameObjects)
			{
				obj.SetActive(true);
			}
		}
    }
}
