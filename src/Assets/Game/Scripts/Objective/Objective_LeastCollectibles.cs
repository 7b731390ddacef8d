/*
 * Binds ObjectiveTypes.LeastCollectibles to the Objective_SmallestInt base and sets its inherited
 * canChangeBeforeFinalize flag to true.
 */
using UnityEngine;

public class Objective_LeastCollectibles : Objective_SmallestInt
{
    public Objective_LeastCollectibles()
    {
        canChangeBeforeFinalize = true;
    }

    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.LeastCollectibles;
    }
}
