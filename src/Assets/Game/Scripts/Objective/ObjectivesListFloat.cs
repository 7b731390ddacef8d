/*
 * Concrete float objectives, each fixing its ObjectiveTypes value and whether smaller or larger
 * wins. FastestTime and LeastEnergyConsumed turn on canChangeBeforeFinalize, so their submissions
 * stay as the current value until FinalizeValue commits them. The vehicle-weight objectives commit
 * each submission at once.
 */
using UnityEngine;

public class Objective_FastestTime : Objective_SmallestFloat
{
    public Objective_FastestTime()
    {
        canChangeBeforeFinalize = true;
    }

    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.FastestTime;
    }
}

public class Objective_HeaviestVehicle : Objective_LargestFloat
{
    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.HeaviestVehicle;
    }
}

public class Objective_LightestVehicle : Objective_SmallestFloat
{
    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.LightestVehicle;
    }
}

public class Objective_LeastEnergyConsumed : Objective_SmallestFloat
{
    public Objective_LeastEnergyConsumed()
    {
        canChangeBeforeFinalize = true;
    }

    public override ObjectiveTypes GetObjectiveType()
    {
        return ObjectiveTypes.LeastEnergyConsumed;
    }
}
