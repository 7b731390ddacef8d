/*
 * Most-collectibles objective: the higher count wins, and a count is committed only by
 * FinalizeValue.
 */
using UnityEngine;

public class Objective_MostCollectibles : Objective_LargestInt
{
    public Objective_MostCollectibles()
    {
        canChangeBeforeFinalize = true;
    }

    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.MostCollectibles;
    }
}
