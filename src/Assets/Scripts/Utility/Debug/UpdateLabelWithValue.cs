/*
 * Shows one chosen game value on a label every frame. Start finds the label and, for the framerate
 * types, a FramerateMonitor on the same object. Update then looks up the scene vehicle when it is
 * missing and hands off to one helper according to valueType. The helpers keep the last shown
 * value in floatValue, intValue or stringValue and rewrite the label only when that value changes.
 * Because NaN equals nothing, the first float update always writes; the first integer update
 * writes for any value other than int.MaxValue.
 */
using UnityEngine;

public class UpdateLabelWithValue : MonoBehaviour
{
    public enum LabelValueTypes
    {
        vehicleMass,
        remainingCoins,
        nextCoin,
        coinsForStory,
        coinsForChallenge,
        coinsForSkipLevel,
        coinsForRandomize,
		bundleVersion,
		coinsForRetry,
		rewardForLoser,
		simpleFramerate,
		detailedFramerate,
		playerName,
		finalVersion,
    }

    public UILabel label;
    public LabelValueTypes valueType;
    public bool showAsReward;

    private TestVehicleInput vehicle;
    private VehicleEditor editor;
	private FramerateMonitor framerateMonitor;

    private float floatValue = float.NaN;
    private int intValue = int.MaxValue;
    private string stringValue = string.Empty;

    void Start()
    {
        // Falls back to the first UILabel on this object or its children; if there is none, only
        // an error is logged and Start carries on.
        if( !label )
        {
            label = GetComponentInChildren<UILabel>();
        }
        if( !label )
        {
            Debug.LogError("Missing a label to work with in " + name);
        }
		if (valueType == LabelValueTypes.simpleFramerate || valueType == LabelValueTypes.detailedFramerate)
		{
			framerateMonitor = GetComponent<FramerateMonitor>();
			if (framerateMonitor == null)
			{
				Debug.LogError("Missing the FramerateMonitor to work with in " + name);
			}
		}

        FetchNeededObjects();
    }

    void FetchNeededObjects()
    {
        // Unity's null check also counts a destroyed vehicle as missing, so a replacement is
        // looked up; while a vehicle is present, no scene search runs.
        if( !vehicle )
        {
            vehicle = FindObjectOfType( typeof( TestVehicleInput ) ) as TestVehicleInput;
        }
        if( !editor )
        {
            editor = FindObjectOfType( typeof( VehicleEditor ) ) as VehicleEditor;
        }

    }

    void Update()
    {
        FetchNeededObjects();

        switch( valueType )
        {
            case LabelValueTypes.vehicleMass:
                UpdateVehicleMass();
                break;
            case LabelValueTypes.remainingCoins:
                UpdateWithIntegerValue( GameServer.Instance.availableCoins);
                break;
            case LabelValueTypes.nextCoin:
                UpdateNextCoin();
                break;
            case LabelValueTypes.coinsForStory:
                UpdateWithIntegerValue( GameServer.Instance.CoinsPerStory,true );
                break;
            case LabelValueTypes.coinsForChallenge:
                UpdateWithIntegerValue( GameServer.Instance.CoinsPerChallenge,true );
                break;
            case LabelValueTypes.coinsForRandomize:
                UpdateWithIntegerValue( GameServer.Instance.CoinsPerRandomize,true );
                break;
            case LabelValueTypes.coinsForSkipLevel:
                UpdateWithIntegerValue( GameServer.Instance.CoinsPerSkip,true );
                break;
			case LabelValueTypes.bundleVersion:
				// Version and build type name are joined with one space.
				UpdateWithStringValue(GameManager.Instance.BundleVersion +" "+ GameManager.Instance.BuildTypeName);
                break;
			case LabelValueTypes.finalVersion:
                UpdateWithFinalVersion();
                break;
			case LabelValueTypes.coinsForRetry:
				UpdateWithIntegerValue(GameServer.Instance.CostForTry(), true);
				break;
			case LabelValueTypes.rewardForLoser:
				// The loser reward depends on the current challenge's turn counter.
				UpdateWithIntegerValue(GameServer.Instance.GetRewardForLoser(GameManager.Instance.currentChallenge.data.turnCounter), true);
				break;
			case LabelValueTypes.simpleFramerate:
				UpdateWithFramerate(false);
				break;
			case LabelValueTypes.detailedFramerate:
				UpdateWithFramerate(true);
				break;
			case LabelValueTypes.playerName:
                // Falls back to the saved player name when there is no current user.
                UpdateWithStringValue(GameServer.Instance.CurrentUser != null? GameServer.Instance.CurrentUser.NameToDisplay() : GameServer.Instance.SavedPlayerName );
                break;
            default:
                break;
        }
    }

    void UpdateVehicleMass()
    {

        float currentMass = vehicle.GetTotalVehicleMass();
        if ( currentMass != floatValue)
        {
            floatValue = currentMass;
            string VehicleMassString = Localization.instance.Get("Label_Mass");
            label.text = string.Format(VehicleMassString, currentMass.ToString("0.000"));
        }
    }
    void UpdateNextCoin()
    {
        int nextCoin = 0;
        if(GameServer.Instance.HasMissingCoins())
        {
            // Seconds until the next coin, truncated and floored at 0; the value stays 0 when no
            // coins are missing.
            nextCoin = Mathf.Max(0, (int)GameServer.Instance.timeToNextCoin);
        }
        
        if (nextCoin != intValue)
        {
            intValue = nextCoin;
            // For example, 125 seconds splits into 2 and 5 and is shown as 2:05.
            int rewardMinute = nextCoin / 60;
            int rewardSecond = nextCoin % 60;
            
            label.text = rewardMinute.ToString() + ":" + rewardSecond.ToString("00");
            

        }
    }

    void UpdateWithFinalVersion()
    {
        // Compares with the cached version, not the label, because the label holds the formatted
        // Label_Version text.
        if (stringValue != GameManager.Instance.BundleVersion )
        {
            stringValue = GameManager.Instance.BundleVersion;
            string versionString = string.Format(Localization.instance.Get("Label_Version"), stringValue);
            label.text = versionString;
        }
    }

	void UpdateWithFramerate(bool in_detailed)
	{
		// Does nothing when Start found no monitor or the rate has not changed.
		if (framerateMonitor != null && floatValue != framerateMonitor.fps)
		{
			floatValue = framerateMonitor.fps;
			if (in_detailed)
			{
				// Fields are fps, target frame rate, ms per frame derived from fps, ms of this
				// frame from deltaTime, and fixed updates per frame; at 50 fps the third field
				// reads 20.00.
				label.text = string.Format("{0:F2} FPS (Max {1}) | {2:F2} | {3:F2} ms | {4:F2} fupf",
					framerateMonitor.fps,
					Application.targetFrameRate,
					1000/framerateMonitor.fps,
					1000 * Time.deltaTime,
					framerateMonitor.fixedUpdatesPerFrame);
			}
			else
			{
				label.text = string.Format("{0:F2} FPS", framerateMonitor.fps);
			}
			// Colour bands are red below 15, yellow from 15 to under 25, and green otherwise, so
			// 20 fps shows yellow.
			if( floatValue < 15)
			{
				label.color = Color.red;
			}
			else if( floatValue < 25)
			{
				label.color = Color.yellow;
			}
			else
			{
				label.color = Color.green;
			}
		}
	}




    void UpdateWithIntegerValue( int in_value, bool in_hideIfZero = false )
    {

        if ( in_value != intValue )
        {
            intValue = in_value;
            if (showAsReward)
            {
                // With showAsReward a leading plus is added, so 5 becomes +5.
                label.text = "+" + in_value.ToString();
            }
            else
            {
                label.text = in_value.ToString();
            }
            if (in_hideIfZero)
            {
                // Toggles every direct child of this object, which includes the label if it sits
                // on a child; this check runs only when the value changes.
                bool shouldShowUi = in_value != 0;

                foreach (Transform child in transform)
                {
                    if (child.gameObject.activeSelf != shouldShowUi)
                    {
                        child.gameObject.SetActive(shouldShowUi);
                    }

                }
            }
        }
    }
    void UpdateWithStringValue( string in_value )
    {
        // Compares against the label text itself rather than a cached value.
        if( label.text != in_value )
        {
            label.text = in_value;
        }
    }
}
