/*
 * Binds ObjectiveTypes.LeastAirTime to the Objective_SmallestFloat base and sets its inherited
 * canChangeBeforeFinalize flag to true.
 */
using UnityEngine;

public class Objective_LeastAirTime : Objective_SmallestFloat
{
    public Objective_LeastAirTime()
    {
        canChangeBeforeFinalize = true;
    }

    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.LeastAirTime;
    }
}
