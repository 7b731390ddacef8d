/*
 * Keeps the list of active objectives for the current game and routes results into them.
 * CreateObjective builds objectives from an ObjectiveTypes value, optionally picked at random from
 * the types a level allows, and they are held in currentObjectives. Gameplay code submits int,
 * float or bool results by objective type. These calls do nothing unless handleObjectives is set,
 * and they reach only objectives whose value kind matches. Server results for an online challenge
 * are written over local ones through ForceObjectiveValueFromFloat, which does not check
 * handleObjectives.
 */
using UnityEngine;
using System.Collections.Generic;

public class ObjectiveManager : MonoBehaviour
{
    private static ObjectiveManager instance;
    public static ObjectiveManager Instance { get { return Minority.Util.GetSingleton<ObjectiveManager>(ref instance); } }

    /// <summary>
    /// Every objective in this list receives the submissions for its type; AddObjective keeps one
    /// instance from being listed twice.
    /// </summary>
    public List<BaseObjective> currentObjectives = new List<BaseObjective>();

    // Change this value if more objectives are added in the future
    public static int MaxObjectives = 1;

    /// <summary>
    /// Decimal places passed to Minority.MathUtil.Round for each float before it reaches an
    /// objective.
    /// </summary>
    public static int FloatDecimalPlaces = 3;

    /// <summary>
    /// Gate for the three SubmitObjectiveValue overloads; while it is false, they drop every value.
    /// </summary>
    public bool handleObjectives = false;

    /// <summary>
    /// Builds the key from the enum name, e.g. ObjectiveTitle_FastestTime.
    /// </summary>
    public static string GetLocalizedObjectiveTitle(ObjectiveTypes in_objectiveType)
    {
        return Localization.instance.Get("ObjectiveTitle_" + in_objectiveType.ToString());
    }

    public static string GetLocalizedObjectiveDescription(ObjectiveTypes in_objectiveType)
    {
        return Localization.instance.Get("ObjectiveDesc_" + in_objectiveType.ToString());
    }

    public static string GetObjectiveIconName(ObjectiveTypes in_objectiveType)
    {
        // Builds the icon name from the enum name, e.g. icon_objective_MostFlips.
        return "icon_objective_" + in_objectiveType.ToString();
    }

    /// <summary>
    /// Returns a new instance with empty values on each call; an unsupported type logs an error and
    /// returns null, so callers can receive null.
    /// </summary>
    public BaseObjective CreateObjective(ObjectiveTypes in_objectiveType)
    {
        switch(in_objectiveType)
        {
            case ObjectiveTypes.FastestTime               : return new Objective_FastestTime();
            case ObjectiveTypes.HeaviestVehicle           : return new Objective_HeaviestVehicle();
            case ObjectiveTypes.LightestVehicle           : return new Objective_LightestVehicle();
            case ObjectiveTypes.LeastEnergyConsumed       : return new Objective_LeastEnergyConsumed();
            case ObjectiveTypes.MostCollectibles          : return new Objective_MostCollectibles();
            case ObjectiveTypes.LeastCollectibles         : return new Objective_LeastCollectibles();
            case ObjectiveTypes.HighestTopSpeed           : return new Objective_HighestTopSpeed();
            case ObjectiveTypes.MostAirTime               : return new Objective_MostAirTime();
            case ObjectiveTypes.LeastAirTime              : return new Objective_LeastAirTime();
            case ObjectiveTypes.MostFlips                 : return new Objective_MostFlips();
            case ObjectiveTypes.LeastNumberOfWheels       : return new Objective_LeastNumberOfWheels();
            default :
                Debug.LogError("Unsupported or unimplemented objective type : " + in_objectiveType.ToString());
                return null;
        }
    }

    // Exclusions are for the ones that were already present in the list. For example you could add 4 random ones the first time and then 3 more by giving the list of first 4 as exclusions
    //Create in_count random objectives from the current Level Data
    public List<BaseObjective> CreateRandomObjectives(int in_count, LevelData in_levelData, List<ObjectiveTypes> in_exclusions = null)
    {
        List<BaseObjective> objectivesList = new List<BaseObjective>();
        List<ObjectiveTypes> allowedObjectiveTypes = new List<ObjectiveTypes>();
        // Create all allowed types list
        for (int i = 0; i < 11; ++i)
        {
            // Enum values 0 through 10 are each kept when the level allows them and the exclusions
            // do not list them.
            if (LevelsManager.Instance.IsObjectiveAllowed(in_levelData.levelName, (ObjectiveTypes) i))
            {
                if (in_exclusions == null || !in_exclusions.Contains((ObjectiveTypes) i))
                {
                    allowedObjectiveTypes.Add((ObjectiveTypes) i);
                }
            }

        }

        // Each pick is removed from the pool so no type appears twice, which means in_count may be
        // at most the number of allowed types.
        for (int i = 0; i < in_count; ++i)
        {
            // The int overload of Random.Range excludes its upper bound, so the index falls inside
            // the current list.
            int selectedIndex = Random.Range(0, allowedObjectiveTypes.Count);
            objectivesList.Add(CreateObjective(allowedObjectiveTypes[selectedIndex]));
            allowedObjectiveTypes.RemoveAt(selectedIndex);
        }

        return objectivesList;
    }

    /// <summary>
    /// Skips an objective already in the list, so it does not receive each submission twice.
    /// </summary>
    public void AddObjective(BaseObjective in_objective)
    {
        if (!currentObjectives.Contains(in_objective))
        {
            currentObjectives.Add(in_objective);
        }
    }

    public void RemoveObjective(BaseObjective in_objective)
    {
        currentObjectives.Remove(in_objective);
    }

    public void RemoveAllObjectives()
    {
        currentObjectives.Clear();
    }

    /// <summary>
    /// Every listed objective of this type receives the value; one of a non-int kind logs an error
    /// instead.
    /// </summary>
    public void SubmitObjectiveValue(ObjectiveTypes in_objectiveType, int in_playerIndex, int in_intValue)
    {

        if (handleObjectives)
        {
            foreach (BaseObjective baseObjective in currentObjectives)
            {
                // Rendundant if statements for debugging
                if (baseObjective.GetObjectiveType() == in_objectiveType)
                {
                    if (baseObjective.GetObjectiveValueType() != ObjectiveValueTypes.ObjectiveTypeInt)
                    {
                        Debug.LogError("Incompatible data type in objective " + in_objectiveType.ToString() + ". Use the proper value type");
                    }
                    else
                    {
                        baseObjective.SetIntPlayerValue(in_playerIndex, in_intValue);
                    }
                }
            }
        }
    }

    public void SubmitObjectiveValue(ObjectiveTypes in_objectiveType, int in_playerIndex, float in_value)
    {

        if (handleObjectives)
        {
            // Rounded with FloatDecimalPlaces before reaching any objective, so the same rounding
            // applies to every submitted float.
            in_value = Minority.MathUtil.Round(in_value, FloatDecimalPlaces);

            foreach (BaseObjective baseObjective in currentObjectives)
            {
                // Rendundant if statements for debugging
                if (baseObjective.GetObjectiveType() == in_objectiveType)
                {
                    if (baseObjective.GetObjectiveValueType() != ObjectiveValueTypes.ObjectiveTypeFloat)
                    {
                        Debug.LogError("Incompatible data type in objective " + in_objectiveType.ToString() + ". Use the proper value type");
                    }
                    else
                    {
                        baseObjective.SetFloatPlayerValue(in_playerIndex, in_value);
                    }
               }
            }
        }
    }

    public void SubmitObjectiveValue(ObjectiveTypes in_objectiveType, int in_playerIndex, bool in_value)
    {

        if (handleObjectives)
        {
            foreach (BaseObjective baseObjective in currentObjectives)
            {
                // Rendundant if statements for debugging
                if (baseObjective.GetObjectiveType() == in_objectiveType)
                {
                    if (baseObjective.GetObjectiveValueType() != ObjectiveValueTypes.ObjectiveTypeBool)
                    {
                        Debug.LogError("Incompatible data type in objective " + in_objectiveType.ToString() + ". Use the proper value type");
                    }
                    else
                    {
                        baseObjective.SetBoolPlayerValue(in_playerIndex, in_value);
                    }
               }
            }
        }
    }

    /// <summary>
    /// Replaces each objective with a new one of the same type in the same position, discarding all
    /// current and best values.
    /// </summary>
    public void RecreateCurrentObjectives()
    {
        for (int i = 0; i < currentObjectives.Count; ++i)
        {
            BaseObjective previousObjective = currentObjectives[i];
            currentObjectives[i] = CreateObjective(previousObjective.GetObjectiveType());
        }
    }

    /// <summary>
    /// Also rounded with FloatDecimalPlaces. Unlike a submission, this runs whether or not
    /// handleObjectives is set and skips the better-than checks; an int objective then floors the
    /// value.
    /// </summary>
    public void ForceObjectiveValueFromFloat(ObjectiveTypes in_objectiveType, int in_playerIndex, float in_floatValue)
    {
        in_floatValue = Minority.MathUtil.Round(in_floatValue, FloatDecimalPlaces);

        foreach (BaseObjective baseObjective in currentObjectives)
        {
            if (baseObjective.GetObjectiveType() == in_objectiveType)
            {
                baseObjective.ForceValueFromFloat(in_playerIndex, in_floatValue);
            }
        }
    }

    /// <summary>
    /// Clears only the current values; each player's stored best remains.
    /// </summary>
    public void ResetCurrentValues()
    {
        foreach (BaseObjective baseObjective in currentObjectives)
        {
            baseObjective.ResetCurrentValue();
        }
    }

    /// <summary>
    /// Overwrites local objective results with the server results of GameManager's current
    /// challenge. Returns the local completion time, or 0 when there is no local result or its time
    /// is not positive.
    /// </summary>
    public float ResetObjectiveValuesToServerValues(OnlineChallenge in_onlineChallenge)
    {
        float timeSpent = 0.0f;
      
        OnlineChallengeResult localChallengeResult = GameManager.Instance.currentChallenge.LocalResult();
        int localPlayerIndex = GameManager.Instance.currentChallenge.GetLocalPlayerIndex();

        // With no local result, the objectives are wiped: current values are reset, then every
        // objective is rebuilt empty.
        if (localChallengeResult == null)
        {
            // Clean up session that was not submitted to the server
            ObjectiveManager.Instance.ResetCurrentValues();
            ObjectiveManager.Instance.RecreateCurrentObjectives();
        }
        else if (localChallengeResult.time > 0)
        {
            // Take completion time from the server
            timeSpent = localChallengeResult.time;

            // Get local player's result
            ObjectiveManager.Instance.ForceObjectiveValueFromFloat(GameManager.Instance.currentChallenge.ObjectiveType(), localPlayerIndex, localChallengeResult.score);
        }

        // The opponent's score is applied only when a result exists with a positive time;
        // otherwise the opponent's slot is left as it was.
        OnlineChallengeResult opponentResult = GameManager.Instance.currentChallenge.OpponentResult();

        int opponentPlayerIndex = GameManager.Instance.currentChallenge.GetOpponentPlayerIndex();

        // Get opponent's result if there was a valid one
        if (opponentResult != null && opponentResult.time > 0)
        {
            ObjectiveManager.Instance.ForceObjectiveValueFromFloat(GameManager.Instance.currentChallenge.ObjectiveType(), opponentPlayerIndex, opponentResult.score);
        }

        return timeSpent;
    }
}
