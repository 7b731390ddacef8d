/*
 * Drives a slider from one vehicle value every frame. Start resolves the slider and its foreground
 * sprite. Update finds the scene vehicle when it is missing and passes the value chosen by
 * valueType to UpdateFloatValue. That method skips unchanged values, sets the slider fill as a
 * fraction of maxValue, tints the foreground and writes the optional number label.
 */
using UnityEngine;

public class UpdateSliderWithValue : MonoBehaviour
{
    public enum SliderValueTypes
    {
        vehicleInitialEnergy,
        vehicleRemainingEnergy,

        replaceMe_DEPRECATED,
        vehicleMass,
    }

    public UISlider slider;
    public UISprite foregroundSprite;
    public UILabel valueLabel;
    public SliderValueTypes valueType;
    public float maxValue = 1.0f;
    public bool roundValue;

    public Color defaultTint = Color.white;
    public Color overflowTint = Color.white;
    private TestVehicleInput vehicle;
    private VehicleEditor editor;
    private float floatValue = float.NaN;




    void Start()
    {
        if (!slider)
        {
            slider = GetComponentInChildren<UISlider>();
        }
        if (!slider)
        {
            Debug.LogError("Missing a slider to work with in " + name);
        }
        // Overrides any sprite set in the inspector with the UISprite on the slider's foreground;
        // UpdateSpriteColor copes with it being null.
        foregroundSprite = slider.foreground.GetComponent<UISprite>();

        FetchNeededObjects();
    }

    void FetchNeededObjects()
    {
        if (!vehicle)
        {
            // A destroyed vehicle also counts as missing here, so a replacement is searched for.
            vehicle = FindObjectOfType(typeof(TestVehicleInput)) as TestVehicleInput;
        }
        if (!editor)
        {
            editor = FindObjectOfType(typeof(VehicleEditor)) as VehicleEditor;
        }

    }

    void Update()
    {
        FetchNeededObjects();

        switch (valueType)
        {
            
            case SliderValueTypes.vehicleInitialEnergy:
                
                UpdateFloatValue(vehicle.GetStartingEnergy());
                break;
            case SliderValueTypes.vehicleRemainingEnergy:
                UpdateFloatValue(vehicle.GetRemainingEnergy());
                break;
            case SliderValueTypes.vehicleMass:
                UpdateFloatValue(vehicle.GetTotalVehicleMass());
                break;
            default:
                break;
        }
    }
    void UpdateSpriteColor()
    {
        if (foregroundSprite != null)
        {
            // Values above maxValue use overflowTint; values at or below it use defaultTint.
            if (floatValue > maxValue)
            {
                foregroundSprite.color = overflowTint;
            }
            else
            {
                foregroundSprite.color = defaultTint;
            }
        }
    }

    void UpdateFloatValue(float in_value)
    {
        
        if (in_value != floatValue)
        {
            floatValue = in_value;
            // For example, a mass of 1.5 with maxValue 2 gives a fill of 0.75; values above
            // maxValue give a fraction above 1.
            slider.sliderValue = floatValue / maxValue;

            UpdateSpriteColor();
            if (valueLabel != null)
            {
                // Zero prints as 0 instead of 0.000, and other values get three decimals, so
                // 3.4567 shows 3.457. Mathf.RoundToInt rounds halves to even, so 2.5 shows 2.
                if (roundValue || floatValue == 0)
                {
                    valueLabel.text = Mathf.RoundToInt(floatValue).ToString();
                }
                else
                {
                    valueLabel.text = floatValue.ToString("0.000");
                }
            }
        }
    }
}
