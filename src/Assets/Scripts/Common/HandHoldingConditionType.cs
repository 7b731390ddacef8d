/// <summary>
/// Names five condition kinds: editor mode, part selected, part list opened, vehicle part, no
/// touch.
/// </summary>
public enum HandHoldingConditionType
{
    Editor_Mode,
    EditorPartSelected_Name,
    EditorPartListOpened_Name,
    VehicleHasPart_Name,
    NoTouch
}
