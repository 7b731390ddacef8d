/*
 * Binds ObjectiveTypes.MostFlips to the Objective_LargestInt base and sets its inherited
 * canChangeBeforeFinalize flag to true.
 */
using UnityEngine;

public class Objective_MostFlips : Objective_LargestInt
{
    public Objective_MostFlips()
    {
        canChangeBeforeFinalize = true;
    }

    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.MostFlips;
    }
}
