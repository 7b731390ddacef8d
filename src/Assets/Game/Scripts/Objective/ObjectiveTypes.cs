/// <summary>
/// Enumerates twelve objective kinds; the Objective_ subclasses return one of these from
/// GetObjectiveType.
/// </summary>
public enum ObjectiveTypes
{
    FastestTime,
    HeaviestVehicle,
    LightestVehicle,
    LeastEnergyConsumed,
    MostCollectibles,
    LeastCollectibles,
    HighestTopSpeed,
    MostAirTime,
    LeastAirTime,
    MostFlips,
    LeastNumberOfWheels,
    StayAlive
}
