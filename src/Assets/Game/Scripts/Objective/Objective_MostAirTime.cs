/*
 * Binds ObjectiveTypes.MostAirTime to the Objective_LargestFloat base and sets its inherited
 * canChangeBeforeFinalize flag to true.
 */
using UnityEngine;

public class Objective_MostAirTime : Objective_LargestFloat
{
    public Objective_MostAirTime()
    {
        canChangeBeforeFinalize = true;
    }

    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.MostAirTime;
    }
}
