/*
 * Tracks whether the parts a level requires are present. Each required prefab gets one slot,
 * filled by the first added part with the same name, while further parts with that name wait in a
 * spare list. Removing a slotted part promotes a spare with that name, and Update drops spares
 * that have been destroyed. IsMandatoryPartsListFulfilled reports whether every slot is filled.
 */
using System.Collections.Generic;
using UnityEngine;

public class MandatoryPartsList : MonoBehaviour
{
    [System.Serializable]
    public class MandatoryPartInfo
    {
        public GameObject partPrefab;
        [HideInInspector]
        public GameObject partCandidate;
    }

    public List<MandatoryPartInfo> mandatoryObjectsList = new List<MandatoryPartInfo>();
    [HideInInspector]
    public List<GameObject> mandatoryPartsCandidates = new List<GameObject>();

    private void Awake()
    {
        // Entries without a prefab are removed, back to front so indices stay valid, because later
        // code reads partPrefab.name.
        for(int i = mandatoryObjectsList.Count - 1; i >= 0; i--)
        {
            if(mandatoryObjectsList[i].partPrefab == null)
            {
                mandatoryObjectsList.RemoveAt(i);
            }
        }
    }

    public void AddCandidate(GameObject in_part)
    {
        bool partFound = false;
        bool reservedPartFound = false;

        foreach (MandatoryPartInfo mandatoryPart in mandatoryObjectsList)
        {
            // Matching uses the object name only. For example, with two Wheel slots, three Wheel
            // parts fill both slots and leave the third as a spare; a part that matches no slot is
            // ignored.
            if (mandatoryPart.partPrefab.name == in_part.name)
            {
                reservedPartFound = true;

                if (mandatoryPart.partCandidate == null)
                {
                    mandatoryPart.partCandidate = in_part;
                    partFound = true;
                    break;
                }
            }
        }

        if ((reservedPartFound == true) && (partFound == false))
        {
            if (mandatoryPartsCandidates.Contains(in_part) == false)
            {
                mandatoryPartsCandidates.Add(in_part);
            }
        }
    }

    public void RemoveCandidate(GameObject in_part)
    {
        mandatoryPartsCandidates.Remove(in_part);

        foreach (MandatoryPartInfo mandatoryPart in mandatoryObjectsList)
        {
            if (mandatoryPart.partCandidate == in_part)
            {
                mandatoryPart.partCandidate = null;

                // Check if there is another part available
                foreach (GameObject candidate in mandatoryPartsCandidates)
                {
                    if (candidate != null)
                    {
                        if (candidate.name == mandatoryPart.partPrefab.name)
                        {
                            mandatoryPart.partCandidate = candidate;
                            // Breaking right after the removal keeps the foreach from continuing
                            // over a modified list.
                            mandatoryPartsCandidates.Remove(candidate);
                            break;
                        }
                    }
                }

                break;
            }
        }
    }

    public bool IsMandatoryPartsListFulfilled()
    {
        foreach (MandatoryPartInfo mandatoryPart in mandatoryObjectsList)
        {
            // Unity's bool conversion also treats a destroyed part as missing.
            if (mandatoryPart.partCandidate == false)
                return false;
        }

        return true;
    }

    void Update()
    {
        for (int i = mandatoryPartsCandidates.Count - 1; i >= 0; i--)
        {
            if (mandatoryPartsCandidates[i] == null)
            {
                mandatoryPartsCandidates.RemoveAt(i);
            }
        }
    }
}
