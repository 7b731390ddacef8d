/*
 * Names a part by its prefab and variation index, and derives its serialization name and
 * localization key from the prefab's name through GameManager.
 */
using UnityEngine;
using System;

[Serializable]
public class PartToUnlock
{
	public GameObject basePrefab;
    public int variationIndex; 

	public string SerializationName()
	{
		return GameManager.GetPartSerializationName(basePrefab.name, variationIndex);
	}

    public string LocalizationKey()
    {
        return GameManager.GetPartLocalizationKey(basePrefab.name, variationIndex);
    }
}
