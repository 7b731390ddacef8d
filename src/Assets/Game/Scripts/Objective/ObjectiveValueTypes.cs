/// <summary>
/// Names the three kinds of value an objective can hold: int, float or bool.
/// </summary>
public enum ObjectiveValueTypes
{
    ObjectiveTypeInt,
    ObjectiveTypeFloat,
    ObjectiveTypeBool
}
