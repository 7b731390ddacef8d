using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Serializable so each group can be edited and saved inline in LevelVariationObjectsList's
/// inspector list.
/// </summary>
[System.Serializable]
public class LevelVariationGroup
{
    public bool PresentInStoryMode;
    public bool editorShowThisGroup; // Note: Needed so the editor script knows which group to edit
    public bool editorShowThisGroupOnly; // Note: Needed so the editor script knows which group to edit
    public bool editorHideThisGroup; // Note: Needed so the editor script knows which group to edit

    public List<GameObject> gameObjects = new List<GameObject>(); // Note: Could use Transform instead of GameObject, but that would show all the parent's children
}
