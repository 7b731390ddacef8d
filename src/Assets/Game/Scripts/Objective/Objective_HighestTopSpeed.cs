/*
 * Binds ObjectiveTypes.HighestTopSpeed to the Objective_LargestFloat base and sets its inherited
 * canChangeBeforeFinalize flag to true.
 */
using UnityEngine;

public class Objective_HighestTopSpeed : Objective_LargestFloat
{
    public Objective_HighestTopSpeed()
    {
        canChangeBeforeFinalize = true;
    }

    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.HighestTopSpeed;
    }
}
