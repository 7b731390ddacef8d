using System;
using System.Collections.Generic;
using UnityEngine;

using Minority;

/// Describes a bunch of settings that are valid in the context of a game/camera state.
/// This is intended to be used as a single data-block. Each individual value is overrideable,
/// but the system should not be extended to include states within states. For instance, differentiate
/// between intro-camera and playing-camera by implementing a fully seperate settings within CameraContextualSettings for intro 
/// (i.e. in each settings of the camera implement Intro_offset, Play_offset and use Activate_Intro_offset Activate_Play_offset 
/// - for first tries use public member variables / yes this ruins the system, but it's still :D )
public class ContextualSettingsBase
{
    /// Overrides the default value of the given setting for a certain context
    /// The context is expressed as a condition string that has to be active in order to enable this setting
    /// The simplest case is a single "GameContext String (See =>)"
    /// Every GameContext::ToString is a valid condition string, as well as contexts that are set during the game
    protected void OverrideSetting<T>(string in_conditionString, ContextualSetting<T> in_setting, T in_value)
    {
        in_setting.Override(in_conditionString, in_value);
    }

    /// Overrides the value of a setting when in a context that contains 2 context-condition strings. 
    /// In order to be valid, all condition strings have to be fulfilled in the current context of the system.
    /// Don't nest more than 2 strings.
    protected void OverrideSetting<T>(string in_conditionString1, string in_conditionString2, ContextualSetting<T> in_setting, T in_value)
    {
        // Fulfills needs every entry, so this matches only while both conditions are active.
        ConditionSet conditionSet = new ConditionSet(new string[] { in_conditionString1, in_conditionString2 });
        in_setting.Override(conditionSet, in_value);
    }

    /// Overrides the value of a setting when one or more of the conditon strings of the conditon-set are fulfilled
    /// In order to be valid, all condition strings have to be fulfilled in the current context of the system.
    /// Make sure you don't nest too many of these, as this will result in bad performance
    protected void OverrideSetting<T>(ConditionSet in_conditionSet, ContextualSetting<T> in_setting, T in_value)
    {
        // The set is stored by reference, so changing it later changes when this override matches.
        in_setting.Override(in_conditionSet, in_value);
    }
}

/// <summary>
/// Each field blends towards the value of its best-matching context. settingsInterpTime switches
/// instantly and sets how long the others take.
/// </summary>
public class CameraContextualSettings : ContextualSettingsBase
{
    public ContextualSetting<float> settingsInterpTime;

    public ContextualSetting<Vector3> offset;
    public ContextualSetting<Vector3> extraOffset;

    public ContextualSetting<Quaternion> orbitRotation;
    public ContextualSetting<Quaternion> rotation;

    public ContextualSetting<Quaternion> extraRotation;

    public ContextualSetting<float> fieldOfView;
    public ContextualSetting<float> minimumHeight;

    public ContextualSetting<float> positionDamping;
    public ContextualSetting<float> lookAtPointDamping;

    public ContextualSetting<float> lookAheadAmount;

    public ContextualSetting<Vector3> minEulerAngle;
    public ContextualSetting<Vector3> maxEulerAngle;


    /// <summary>
    /// The order of the OverrideSetting calls is the priority. For each setting the newest matching
    /// entry wins, so a more specific context must come after the general one it refines.
    /// </summary>
    public CameraContextualSettings()
    {
        settingsInterpTime = new ContextualSetting<float>(1.0f);

        offset = new InterpolatedContextualSetting<Vector3, InterpolatedVector3_ConstantTime>(Vector3.zero, new InterpolatedVector3_ConstantTime(1f, 2.0f));
        extraOffset = new InterpolatedContextualSetting<Vector3, InterpolatedVector3_ConstantTime>(Vector3.zero, new InterpolatedVector3_ConstantTime(1f, 2.0f));
        
        orbitRotation = new InterpolatedContextualSetting<Quaternion, InterpolatedQuaternion_ConstantTime>(Quaternion.identity, new InterpolatedQuaternion_ConstantTime(1.0f, 2.0f));
        
        rotation = new InterpolatedContextualSetting<Quaternion, InterpolatedQuaternion_ConstantTime>(Quaternion.identity, new InterpolatedQuaternion_ConstantTime(1.0f, 2.0f));
        extraRotation = new InterpolatedContextualSetting<Quaternion, InterpolatedQuaternion_ConstantTime>(Quaternion.identity, new InterpolatedQuaternion_ConstantTime(1.0f, 2.0f));
       
        fieldOfView = new InterpolatedContextualSetting<float, InterpolatedFloat_ConstantTime>(60.0f, new InterpolatedFloat_ConstantTime(1.0f, 2.0f));
        minimumHeight = new InterpolatedContextualSetting<float, InterpolatedFloat_ConstantTime>(-100f, new InterpolatedFloat_ConstantTime(1.0f, 2.0f));
  
        positionDamping = new InterpolatedContextualSetting<float, InterpolatedFloat_Damped>(0.0f, new InterpolatedFloat_Damped(0.1f,0.00001f));
        lookAtPointDamping = new InterpolatedContextualSetting<float, InterpolatedFloat_Damped>(0.0f, new InterpolatedFloat_Damped(0.1f,0.00001f));

        lookAheadAmount = new InterpolatedContextualSetting<float, InterpolatedFloat_Damped>(0.0f, new InterpolatedFloat_Damped(0.1f,0.00001f));
        
        minEulerAngle = new InterpolatedContextualSetting<Vector3, InterpolatedVector3_ConstantTime>(new Vector3(-15,-15,0), new InterpolatedVector3_ConstantTime(1.0f, 2.0f));
        maxEulerAngle = new InterpolatedContextualSetting<Vector3, InterpolatedVector3_ConstantTime>(new Vector3(+15,+15,0), new InterpolatedVector3_ConstantTime(1.0f, 2.0f));



        #region Intro
        // The game-status strings must equal GameStatus member names, because the manager adds
        // status.ToString() as the condition. "Intro" pairs with GameStatus.Intro.
        OverrideSetting<Vector3>("Intro", offset, new Vector3(0, 6, -25));
        OverrideSetting<Quaternion>("Intro", rotation, Quaternion.Euler(-11, 0, 0));

        OverrideSetting<float>("Intro", positionDamping, 0.1f);
        OverrideSetting<float>("Intro", lookAtPointDamping, 0.01f);
        OverrideSetting<float>("Intro", settingsInterpTime, 2.0f);

        // Min and max are both zero, so the range they bound has no width during Intro.
        OverrideSetting<Vector3>("Intro", minEulerAngle, new Vector3(0, 0, 0));
        OverrideSetting<Vector3>("Intro", maxEulerAngle, new Vector3(0, 0, 0));

        // orbitRotation has no Intro-only entry, so Intro alone leaves it at identity.
        OverrideSetting<Quaternion>("Intro", "LookLeft", orbitRotation, Quaternion.Euler(0, -15, 0));
        OverrideSetting<Quaternion>("Intro", "LookRight", orbitRotation, Quaternion.Euler(0, +15, 0));
        OverrideSetting<Quaternion>("Intro", "LookRightSmall", orbitRotation, Quaternion.Euler(0, 8, 0));
        OverrideSetting<Quaternion>("Intro", "LookUp", orbitRotation, Quaternion.Euler(-15, 0, 0));
        OverrideSetting<Quaternion>("Intro", "LookDown", orbitRotation, Quaternion.Euler(+15, 0, 0));
        OverrideSetting<Quaternion>("Intro", "LookLeftDown", orbitRotation, Quaternion.Euler(15, -15, 0));
        OverrideSetting<Quaternion>("Intro", "LookRightDown", orbitRotation, Quaternion.Euler(15, 15, 0));
        OverrideSetting<Quaternion>("Intro", "LookRightDownSmall", orbitRotation, Quaternion.Euler(8, 8, 0));
        OverrideSetting<Quaternion>("Intro", "LookLeftUp", orbitRotation, Quaternion.Euler(-15, -15, 0));
        OverrideSetting<Quaternion>("Intro", "LookRightUp", orbitRotation, Quaternion.Euler(-15, 15, 0));
        #endregion


        #region Simulation
        OverrideSetting<Vector3>("Simulation", offset, new Vector3(0, 5, -35));
        OverrideSetting<Quaternion>("Simulation", rotation, Quaternion.Euler(5.3f, 0, 0));

        OverrideSetting<float>("Simulation", positionDamping, 0.35f);
        OverrideSetting<float>("Simulation", lookAtPointDamping, 0.02f);
        OverrideSetting<float>("Simulation", lookAheadAmount, 0.2f);

        OverrideSetting<Quaternion>("Simulation", "LookLeft", orbitRotation, Quaternion.Euler(0, -15, 0));
        OverrideSetting<Quaternion>("Simulation", "LookRight", orbitRotation, Quaternion.Euler(0, +15, 0));
        OverrideSetting<Quaternion>("Simulation", "LookRightSmall", orbitRotation, Quaternion.Euler(0, 8, 0));
        OverrideSetting<Quaternion>("Simulation", "LookUp", orbitRotation, Quaternion.Euler(-15, 0, 0));
        OverrideSetting<Quaternion>("Simulation", "LookDown", orbitRotation, Quaternion.Euler(+15, 0, 0));
        OverrideSetting<Quaternion>("Simulation", "LookLeftDown", orbitRotation, Quaternion.Euler(15, -15, 0));
        OverrideSetting<Quaternion>("Simulation", "LookRightDown", orbitRotation, Quaternion.Euler(15, 15, 0));
        OverrideSetting<Quaternion>("Simulation", "LookRightDownSmall", orbitRotation, Quaternion.Euler(8, 8, 0));
        // This is registered after the plain Simulation offset, so OffsetUp wins while both match.
        OverrideSetting<Vector3>("Simulation", "OffsetUp", offset, new Vector3(0.0f, 25f, -30.07f));
        OverrideSetting<Quaternion>("Simulation", "LookLeftUp", orbitRotation, Quaternion.Euler(-15, -15, 0));
        OverrideSetting<Quaternion>("Simulation", "LookRightUp", orbitRotation, Quaternion.Euler(-15, 15, 0));

        // Only x drops from 15 to 7. The y and z values repeat the default.
        OverrideSetting<Vector3>("Simulation", "LimitLookDown", maxEulerAngle, new Vector3(7,+15,0));
        #endregion


        #region ZoomOut
        // The fieldOfView entries run in this order: ZoomOut, HugeZoomOut, HugeZoomOutLeft,
        // ZoomIn, Propulsion, Editor, Screenshot. A later one wins, so Propulsion plus ZoomOut
        // gives 55, not 75.
        OverrideSetting<float>("ZoomOut", fieldOfView, 75.0f);
        #endregion

        #region HugeZoomOut
        OverrideSetting<float>("HugeZoomOut", fieldOfView, 90.0f);
        OverrideSetting<Vector3>("HugeZoomOut", extraOffset, new Vector3(0.0f, 0.0f, -5.0f));
        #endregion

        #region HugeZoomOutLeft
        OverrideSetting<float>("HugeZoomOutLeft", fieldOfView, 90.0f);
        // This comes after every Simulation look entry, so it beats them. The Propulsion look
        // entries below beat it.
        OverrideSetting<Quaternion>("HugeZoomOutLeft", orbitRotation, Quaternion.Euler(0, -15, 0));
        #endregion

        #region ExtremeZoomOut
        // This comes later than both Simulation offsets, so it wins over them. The Propulsion,
        // Win, Fail, Editor and Screenshot offsets below win over it.
        OverrideSetting<Vector3>("ExtremeZoomOut", offset, new Vector3(0.0f, 0.0f, -85.0f));
        #endregion

        #region ZoomIn
        OverrideSetting<float>("ZoomIn", fieldOfView, 45.0f);
        #endregion

        #region Propulsion
        OverrideSetting<float>("Propulsion", fieldOfView, 55.0f);

        OverrideSetting<Vector3>("Propulsion", offset, new Vector3(0.87f, 1.8f, -7.16f));

        OverrideSetting<Quaternion>("Propulsion", rotation, Quaternion.Euler(-4.8f, 0f, 0f));

        OverrideSetting<Quaternion>("Propulsion", "LookLeft", orbitRotation, Quaternion.Euler(0, -15, 0));
        OverrideSetting<Quaternion>("Propulsion", "LookRight", orbitRotation, Quaternion.Euler(0, +15, 0));
        OverrideSetting<Quaternion>("Propulsion", "LookRightSmall", orbitRotation, Quaternion.Euler(0, 8, 0));
        OverrideSetting<Quaternion>("Propulsion", "LookUp", orbitRotation, Quaternion.Euler(-15, 0, 0));
        OverrideSetting<Quaternion>("Propulsion", "LookDown", orbitRotation, Quaternion.Euler(+15, 0, 0));
        OverrideSetting<Quaternion>("Propulsion", "LookLeftDown", orbitRotation, Quaternion.Euler(15, -15, 0));
        OverrideSetting<Quaternion>("Propulsion", "LookRightDown", orbitRotation, Quaternion.Euler(15, 15, 0));
        OverrideSetting<Quaternion>("Propulsion", "LookRightDownSmall", orbitRotation, Quaternion.Euler(8, 8, 0));
        OverrideSetting<Quaternion>("Propulsion", "LookRightDown2", orbitRotation, Quaternion.Euler(25, 15, 0));
        OverrideSetting<Quaternion>("Propulsion", "LookLeftUp", orbitRotation, Quaternion.Euler(-15, -15, 0));
        OverrideSetting<Quaternion>("Propulsion", "LookRightUp", orbitRotation, Quaternion.Euler(-15, 15, 0));

        OverrideSetting<Vector3>("Propulsion", "LimitLookDown", maxEulerAngle, new Vector3(7, +15, 0));
        #endregion

        #region Win
        OverrideSetting<Vector3>("Win", offset, new Vector3(-2.12f, 0.9f, -4.97f));

        OverrideSetting<Quaternion>("Win", rotation, Quaternion.Euler(-4.22f, 20.87f, 5.82f));

        OverrideSetting<Vector3>("Win", minEulerAngle, new Vector3(-5,-5,0));
        // Equal min and max pin the range to one value.
        OverrideSetting<Vector3>("Win", maxEulerAngle, new Vector3(-5, -5, 0));
        #endregion

        #region Fail
        OverrideSetting<Vector3>("Fail", offset, new Vector3(0f, 1.9f, -12.95f));

        OverrideSetting<Quaternion>("Fail", rotation, Quaternion.Euler(-5, 0, 0));
        #endregion

        #region FastBlend
        // settingsInterpTime is a plain ContextualSetting, so 0.3 applies in the same frame
        // without blending.
        OverrideSetting<float>("FastBlend", settingsInterpTime, 0.3f);
        #endregion


        #region Editor
        OverrideSetting<float>("Editor", fieldOfView, 55.0f);

        OverrideSetting<Vector3>("Editor", offset, new Vector3(0.0f, 1.8f, -7.16f));

        OverrideSetting<Quaternion>("Editor", rotation, Quaternion.Euler(-4.8f, 0f, 0f));
        #endregion

        #region Screenshot
        // These are registered last for fieldOfView, offset and rotation, so Screenshot beats
        // every other context on those three.
        OverrideSetting<float>("Screenshot", fieldOfView, 20.0f);
        OverrideSetting<Vector3>("Screenshot", offset, new Vector3(0.0f, 0.0f, -5.0f));
        OverrideSetting<Quaternion>("Screenshot", rotation, Quaternion.Euler(0, 0.0f, 0.0f));
        #endregion
    }

    public void Update(float in_deltaTime, float in_blendTimeOverride, RuntimeConditionSet in_context)
    {
        // This is updated first so that a context change uses the new blend time in the same
        // frame. For example, entering Intro blends the other settings over 2.0 rather than 1.0.
        settingsInterpTime.Update(in_context, in_deltaTime);
        // A non-negative override, 0 included, replaces the contextual blend time for this call.
        float blendTime = (in_blendTimeOverride >= 0) ? in_blendTimeOverride : settingsInterpTime.GetValue();

        offset.Update(in_context, in_deltaTime, blendTime);
        extraOffset.Update(in_context, in_deltaTime, blendTime);

        orbitRotation.Update(in_context, in_deltaTime, blendTime);
        rotation.Update(in_context, in_deltaTime, blendTime);
        extraRotation.Update(in_context, in_deltaTime, blendTime);

        fieldOfView.Update(in_context, in_deltaTime, blendTime);
        minimumHeight.Update(in_context, in_deltaTime, blendTime);

        positionDamping.Update(in_context, in_deltaTime, blendTime);
        lookAtPointDamping.Update(in_context, in_deltaTime, blendTime);

        lookAheadAmount.Update(in_context, in_deltaTime, blendTime);

        minEulerAngle.Update(in_context, in_deltaTime, blendTime);
        maxEulerAngle.Update(in_context, in_deltaTime, blendTime);
    }
}

public class GameContextualSettings : ContextualSettingsBase
{
    public ContextualSetting<float> settingsInterpTime;

    public ContextualSetting<float> timeScale;
    
    public GameContextualSettings()
    {
        // Game settings blend over 0.1, and no context here overrides it.
        settingsInterpTime = new ContextualSetting<float>(0.1f);

        timeScale = new InterpolatedContextualSetting<float, InterpolatedFloat_ConstantTime>(1.0f, new InterpolatedFloat_ConstantTime(1.0f, 2.0f));

        #region slowMo
        // This needs both Simulation and SlowMo active. Either one alone leaves timeScale at 1.0.
        OverrideSetting<float>("Simulation", "SlowMo", timeScale, 0.25f);
        #endregion
    }

    public void FixedUpdate(float in_deltaTime, float in_blendTimeOverride,RuntimeConditionSet in_context)
    {
        settingsInterpTime.Update(in_context, in_deltaTime);
        float blendTime = (in_blendTimeOverride >= 0) ? in_blendTimeOverride : settingsInterpTime.GetValue();
        timeScale.Update(in_context, in_deltaTime, blendTime);

    }
}


/// The Conditions are just a collection of Tags or Properties that are active in the current context
/// For the player camera, they are: Intro, Simulation, ZoomOut
/// The conditions of a setting are considered a valid match, if at least one of each of the condtion tags is registered in the current set
/// e.g. in current conditions: Simulation, MonsterTruckOnly, SuperSpeed
///       matches setting condition: Simulation, OR setting condition: Simulation AND SuperSpeed OR setting condition: Simulation AND (SuperSpeed OR MonsterTruckOnly)
[System.Serializable]
public class ConditionSet
{
    /// <summary>
    /// Duplicates are allowed and kept in insertion order.
    /// </summary>
    public List<string> conditions = new List<string>();

    public ConditionSet()
    {
    }

    public ConditionSet(string in_stringCondition)
    {
        conditions.Add(in_stringCondition);
    }

    public ConditionSet(ICollection<string> in_conditions)
    {
        conditions.AddRange(in_conditions);
    }

    public void Add(ConditionSet in_conditionSet)
    {
        // A null or empty set adds nothing.
        if (in_conditionSet != null && in_conditionSet.conditions.Count > 0)
        {
            conditions.AddRange(in_conditionSet.conditions);
        }
    }

    public void Remove(ConditionSet in_conditionSet)
    {
        if (in_conditionSet != null)
        {
            for (int i = 0; i < in_conditionSet.conditions.Count; ++i)
            {
                // List.Remove drops only the first match. A condition added twice stays present
                // until it is removed twice.
                conditions.Remove(in_conditionSet.conditions[i]);
            }
        }
    }

    /// <summary>
    /// This is an overload, not an override of object.Equals, so List.Contains and dictionaries
    /// don't use it. The comparison is order-sensitive, and a null argument equals an empty set.
    /// </summary>
    public bool Equals(ConditionSet in_conditionSet)
    {
        if (conditions.Count != (in_conditionSet == null ? 0 : in_conditionSet.conditions.Count))
        {
            return false;
        }

        for (int r = 0; r < conditions.Count; ++r)
        {
            if(conditions[r]!=in_conditionSet.conditions[r])
            {
                return false;
            }
        }

        return true;
    }
}

/// The RuntimeConditionSet is a condition set that checks all conditions of a ContextualSettings-Entry
public class RuntimeConditionSet : ConditionSet
{
    /// Is to be incremented everytime the context changes.
    /// Allows the contextual entries to check if they have been updated since the last call.
    private int changeCounter = 1;


    public RuntimeConditionSet()
    {
    }

    /// Returns true if the changeCounter has been incremented since the last call of this method.
    /// Call this when you push new conditions (through Add) to make sure they are correctly updated on the next update call
    public bool CheckForUpdate(ref int io_lastUpdate)
    {
        // Each caller keeps its own counter, so many settings can poll one set. The counter starts
        // at 1 and the settings start at -1, so the first check always reports a change.
        bool hasUpdated = changeCounter > io_lastUpdate;
        io_lastUpdate = changeCounter;
        return hasUpdated;
    }

    public new void Add(ConditionSet in_conditionSet)
    {
        base.Add(in_conditionSet);

        // The counter is bumped even when a null or empty set adds nothing, which still forces a
        // re-evaluation.
        ++changeCounter;
    }

    public new void Remove(ConditionSet in_conditionSet)
    {
        int oldNumConditions = conditions.Count;
        base.Remove(in_conditionSet);
        // Only an actual removal counts as a change. Removing absent conditions triggers no
        // re-evaluation.
        if (oldNumConditions != conditions.Count)
        {
            ++changeCounter;
        }
    }

    /// Returns true if all condition entries in the given condition set are present in this runtime conditon set
    public bool Fulfills(ConditionSet in_conditionSet)
    {
        // Any context fulfills a null or empty set, so such an entry always matches once the
        // search reaches it.
        if (in_conditionSet != null)
        {
            for (int i = 0; i < in_conditionSet.conditions.Count; ++i)
            {
                if (!conditions.Contains(in_conditionSet.conditions[i]))
                {
                    return false;
                }
            }
        }
        return true;
    }

}

/// Helper class for ContextualSetting to create a collection of overridable values
public class SettingOverride<T>
{
    public T value;
    public ConditionSet context;

    public SettingOverride()
    {
    }
}

/// A contextual setting is a container for an arbitrary number of values that are overridable by certain condition sets.
/// When a value is fetched by calling GetValue, the condition set that best matches the RuntimeConditionSet 
/// (as given in Update(.)) is returned.
public class ContextualSetting<T>
{
    /// List of all overrides for this setting
    public List<SettingOverride<T>> entries = new List<SettingOverride<T>>();

    /// The currently active override entry in the entries list.
    protected int activeOverride;

    /// The default value is returned when no other entry is currently active
    private T defaultValue;

    /// Counter to avoid updating when no changes to the RuntimeConditionSet are pending.
    private int lastContextUpdateCounter = -1;

    public ContextualSetting(T in_defaultValue)
    {
        defaultValue = in_defaultValue;
    }

    /// The value retrieved by this method will be the value of the best matching context, as given by the name of the evaluated condtion sets
    /// Call Update before, to update _which_ owerride is the best fit.
    public virtual T GetValue()
    {
        // An index of -1 from FindActiveOverride means no match, which yields the default.
        if (activeOverride >= 0 && activeOverride < entries.Count)
        {
            return entries[activeOverride].value;
        }
        return defaultValue;
    }

    /// Update is called once per frame to determine the best matching condition in the given context (in_currentContext).
    /// This override disabes any kind of value interpolation to make the value change instantanous.
    /// Return value is true if the value index has changed since the last update. In derived classes this will allow to update (interpolate) the new values.
    public virtual bool Update(RuntimeConditionSet in_currentContext, float in_deltaTime, float in_interpTime = -1)
    {
        // The selection is redone only when the context counter has moved. It returns true on any
        // context change, even if the same entry is picked again. In_deltaTime and in_interpTime
        // are ignored here.
        if (in_currentContext.CheckForUpdate(ref lastContextUpdateCounter))
        {
            activeOverride = FindActiveOverride(in_currentContext);
            return true;
        }
        return false;
    }

    /// Overrides the default value for all condition sets in_context==null
    /// All condition sets that either contain the contextual string value OR are overriden by the explicit Override(ContextualString, ..) will ignore this setting
    /// If multiple overrides are valid, the newer Override wins. (Overrides are ordered and evaluated starting with the newest added value)
    /// Theory of Operation: An override entry registers a "Contextual String" which is a condition that has to be true in order for the context to become valid.
    /// For instance: SimulationPlay is a Contextual String describing the camera settings while the player interacts with the truck.
    /// Any further settings are to be applied with more strict contextual strings, like: SimulationPlay-SuperSpeed when the player activates superspeed while playing,
    /// or SimulationPlay-Slow when the player activates Slowmotion.
    public void Override(string in_simpleContext, T in_value)
    {
        Override(new ConditionSet(in_simpleContext), in_value);
    }

    /// Overrides the default value for certain contexts. 
    /// The context is evaluated based on the RuntimeConditionSet given to the Update method. All conditions of the in_context object have to be present in this runtime conditon set.
    /// The given value will be assigned the moment the update method detects that this context is the active on.
    /// If one context is completely contained in another one, for instance [CameraIntro,CameraPlay ] & [CameraIntro,CameraPlay,CameraNoop] 
    /// the overriden value will be overriden again by the more detailled one if both are currently active. 
    /// This ensures that even if CameraPlay is true, the value for CameraPlay&CameraNoop won't be applied if CameraNoop is not active.
    public void Override(ConditionSet in_context, T in_value)
    {
        SettingOverride<T> entry = new SettingOverride<T>();
        entry.value = in_value;
        entry.context = in_context;
        // Appending gives the new entry the highest priority, since the search starts at the end.
        entries.Add(entry);
    }



    private int FindActiveOverride(RuntimeConditionSet in_currentContext)
    {
        // Newest first. The first fulfilled entry wins, so a broader set added later hides a
        // narrower one added earlier. Refinements only work when registered after what they
        // refine.
        int i = entries.Count - 1;
        for (; i >= 0; --i)
        {
            if (in_currentContext.Fulfills(entries[i].context))
            {
                return i;
            }
        }

        return -1;
    }


    /// Allows replacement of a value for editing purposes.
    public void Editor_ReplaceActiveValue(T in_value)
    {
        if (activeOverride >= 0 && activeOverride < entries.Count)
        {
            entries[activeOverride].value = in_value;
        }
        else
        {
            // With no active entry, the edit replaces the default shared by all non-matching
            // contexts.
            defaultValue = in_value;
        }
        // Resetting the counter forces the next Update to select again. In the interpolated
        // subclass it also retargets to the edited value.
        lastContextUpdateCounter = -1;
    }

    public T Editor_GetActiveValue()
    {
        if (activeOverride >= 0 && activeOverride < entries.Count)
        {
            return entries[activeOverride].value;
        }
        else
        {
            return defaultValue;
        }
    }

    /// returns the context of the currently active entry (may be null)
    public ConditionSet GetActiveContext()
    {
        if (activeOverride >= 0 && activeOverride < entries.Count)
        {
            return entries[activeOverride].context;
        }
        return null;
    }
}

/// An interpolated version of a ContextualSetting
/// The GetValue method returns a value that is either constant in time or approaches the contextual value over time
/// Use the I-template param to create an interpolator that implements validInterp(T in_param) and interpolate(T in_from, T in_towards, T in_by, float in_deltaTime)
/// Note that this object, however, changes its interpolation value on every update call.
internal class InterpolatedContextualSetting<T, I> : ContextualSetting<T>
    where I : InterpolatedValue<T>
{
    public I interpolatedValue;

    public InterpolatedContextualSetting(T in_defaultValue, I in_interpolatedValue)
        : base(in_defaultValue)
    {
        this.interpolatedValue = in_interpolatedValue;
        // The interpolator is seeded with the default at blend time 0 before any context is known.
        this.interpolatedValue.SetTarget(in_defaultValue, 0);
    }

    public override T GetValue()
    {
        // This returns the blended value. Editor_GetActiveValue gives the raw selected one.
        return interpolatedValue.GetValue();
    }

    public override bool Update(RuntimeConditionSet in_currentContext, float in_deltaTime, float in_interpTime = -1)
    {
        bool override_updated = base.Update(in_currentContext, in_deltaTime, in_interpTime);
        if (override_updated)
        {
            // The interpolator is retargeted only on a context change, so a running blend is left
            // alone between changes. base.GetValue is the raw value of the selected entry.
            interpolatedValue.SetTarget(base.GetValue(), in_interpTime);
        }
        // This runs on every call. The second argument is true only for a blend time of exactly 0,
        // which is the instantaneous case.
        interpolatedValue.Update(in_deltaTime,in_interpTime == 0);
        return override_updated;
    }
}

/// Controller for contextual settings. 
/// Is closely coupled to the GameManager.
public class ContextualSettingsManager
{
    private bool initialized = false;
    private GameStatus previousGameStatus;

    /// <summary>
    /// One context is shared by the camera and game settings, so a condition added here affects
    /// both.
    /// </summary>
    private RuntimeConditionSet context = new RuntimeConditionSet();
    public CameraContextualSettings camera = new CameraContextualSettings();
    public GameContextualSettings game = new GameContextualSettings();

    /// <summary>
    /// A value of -1 means no override. Update and FixedUpdate each consume and reset their own
    /// field, so each sees a pending blend time once.
    /// </summary>
    public float nextBlendTimeOverride = -1;
    public float nextFixedBlendTimeOverride = -1;

    public ContextualSettingsManager()
    {

    }

    /// Adds all conditons given in in_context to the current context.
    /// in_blendTime is an override for _all_ interpolated values in the next update call (if instantaneous is false), 
    /// this may cause a snap in case of different override values on the same setting.
    public void AddContext(ConditionSet in_context, float in_blendTime = -1)
    {
        // Only a non-negative blend time is recorded. With several calls before an update, the
        // last one wins.
        if (in_blendTime >= 0)
        {
            nextBlendTimeOverride = in_blendTime;
            nextFixedBlendTimeOverride = in_blendTime;
        }
        context.Add(in_context);
    }


    /// Removes all conditons given in in_context to the current context.
    /// in_blendTime is an override for _all_ interpolated values in the next update call (if instantaneous is false), 
    /// this may cause a snap in case of different override values on the same setting.
    public void RemoveContext(ConditionSet in_context, float in_blendTime = -1)
    {
        if (in_blendTime >= 0)
        {
            nextBlendTimeOverride = in_blendTime;
            nextFixedBlendTimeOverride = in_blendTime;
        }
        context.Remove(in_context);
    }


    /// Returns the RuntimeConditionSet that controls all context settings
    public ConditionSet GetContext()
    {
        return context;
    }



    /// to be called before any Update calls in any behaviour of VehicleCamera
    /// Handles camera context settings.
    public void Update(float in_deltaTime, bool in_instantaneous)
    {
        GameStatus newStatus = GameManager.Instance.gameStatus;
        // On the first call previousGameStatus holds the enum's default value. Removing it when
        // absent changes nothing.
        if (newStatus != previousGameStatus || !initialized)
        {
            // Remove runs before Add because on the first call both names can be the same. The
            // reverse order would drop the status that was just added.
            RemoveContext(new ConditionSet(previousGameStatus.ToString()));
            AddContext(new ConditionSet(newStatus.ToString()));
            previousGameStatus = newStatus;
        }

        if (!initialized)
        {
            initialized = true;
            // The first frame snaps to the starting settings instead of blending.
            in_instantaneous = true;
        }

        // The instantaneous path passes 0, which also discards any pending override.
        float blendTime = in_instantaneous ? 0 : nextBlendTimeOverride;
        nextBlendTimeOverride = -1;

        // Only the camera settings update here. The game settings update in FixedUpdate.
        camera.Update(in_deltaTime, blendTime, context);
    }


    /// to be called before any Update calls in any behaviour of VehicleCamera
    /// Handles game context settings.
    public void FixedUpdate(float in_deltaTime, bool in_instantaneous)
    {
        // The game status is never refreshed here. This uses whatever context the last Update
        // left.
        float blendTime = in_instantaneous ? 0 : nextFixedBlendTimeOverride;
        nextFixedBlendTimeOverride = -1;
        game.FixedUpdate(in_deltaTime, blendTime, context);
    }
}
