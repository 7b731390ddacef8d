/*
 * Binds LeastNumberOfWheels to Objective_SmallestInt; unlike the sibling objectives, it leaves
 * canChangeBeforeFinalize untouched.
 */
using UnityEngine;

public class Objective_LeastNumberOfWheels : Objective_SmallestInt
{
    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.LeastNumberOfWheels;
    }
}
