/// <summary>
/// Gear difficulty levels; None is -1, so Easy, Med and Hard are 0 to 2.
/// </summary>
public enum CollectibleDifficulty
{
    Collectible_Gear_None = -1,
    Collectible_Gear_Easy,
    Collectible_Gear_Med,
    Collectible_Gear_Hard
}
