/*
 * Holds each player's results for game objectives and decides who wins or ties. BaseObjective
 * defines the shared contract. Three value-kind bases (float, int, bool) each store a current
 * value plus one best value per player, and four comparison classes decide whether lower or higher
 * is better. Values arrive through the Set*PlayerValue methods. When canChangeBeforeFinalize is
 * true, a submission only replaces the current value and FinalizeValue later commits it as the
 * player's best; otherwise each submission can update the best at once. Changes to a stored player
 * value raise wasUpdated, which callers read with WasUpdated and clear with RemoveUpdatedMark.
 */
using UnityEngine;

public abstract class BaseObjective
{
    /// <summary>
    /// Sizes every per-player array in these classes, so valid player indices are 0 and 1, and all
    /// the comparison loops run over this count.
    /// </summary>
    public const int maxPlayers = 2;

    /// <summary>
    /// Set by the setters when a stored player value is written and cleared only by
    /// RemoveUpdatedMark, so it marks changes since the caller last cleared it.
    /// </summary>
    protected bool wasUpdated = false;

    // Dictates if the objectives values can be overriden as long as no turn or round is finished
    protected bool canChangeBeforeFinalize = false;

    /// <summary>
    /// Draws a debug readout starting at xPos, yPos; implementations advance yPos past the rows
    /// they draw so several objectives can be stacked in one column.
    /// </summary>
    public abstract void OnGUI(int xPos, ref int yPos);

    public abstract ObjectiveTypes GetObjectiveType();

    /// <summary>
    /// In the float and int implementations, in_bestValue selects the player's stored best;
    /// otherwise the shared current value is formatted and in_playerIndex is not read.
    /// </summary>
    public abstract string GetFormattedValue(int in_playerIndex, bool in_bestValue);

    public abstract ObjectiveValueTypes GetObjectiveValueType();

    public abstract float GetBestValueAsFloat(int in_playerIndex);

    public abstract float GetCurrentValueAsFloat();

    /// <summary>
    /// Writes a player's stored value directly, with no better-than comparison; ObjectiveManager
    /// uses it to apply results taken from the server.
    /// </summary>
    public abstract void ForceValueFromFloat(int in_playerIndex, float in_floatValue);

    /// <summary>
    /// Commits the current value as the player's best; the implementations here do nothing unless
    /// canChangeBeforeFinalize is set.
    /// </summary>
    public abstract void FinalizeValue(int in_playerIndex);

    //Checker fonction to see if it is not too easy to win by tying
    public abstract bool IsTied(int in_playerIndex);

    /// <summary>
    /// True when this player's stored value beats every other player's; each subclass defines what
    /// beating means.
    /// </summary>
    public abstract bool IsWinner(int in_playerIndex);

    public bool WasUpdated()
    {
        return wasUpdated;
    }

    public void RemoveUpdatedMark()
    {
        wasUpdated = false;
    }

    public string GetObjectiveTitle()
    {
        return ObjectiveManager.GetLocalizedObjectiveTitle(GetObjectiveType());
    }

    public string GetObjectiveDescription()
    {
        return ObjectiveManager.GetLocalizedObjectiveDescription(GetObjectiveType());
    }

    public string GetObjectiveIconName()
    {
        return ObjectiveManager.GetObjectiveIconName(GetObjectiveType());
    }

    /// <summary>
    /// Only subclasses of the matching value kind override the setter for their own type, so
    /// calling any other setter logs this error and stores nothing.
    /// </summary>
    public virtual void SetIntPlayerValue(int in_playerIndex, int in_value)
    {
        Debug.LogError("Trying to set an int in a non-int value objective.");
    }

    public virtual void SetFloatPlayerValue(int in_playerIndex, float in_value)
    {
        Debug.LogError("Trying to set a float in a non-float value objective.");
    }

    public virtual void SetBoolPlayerValue(int in_playerIndex, bool in_value)
    {
        Debug.LogError("Trying to set a bool in a non-bool value objective.");
    }

    public virtual void ResetCurrentValue()
    {
        Debug.LogError("Trying to reset an unsupported objective.");
    }
}

/// <summary>
/// currentFloatValue tracks the run in progress and floatValues keeps each player's best; the
/// isValueSet and currentValueSet flags tell an untouched 0.0 apart from a recorded one.
/// </summary>
public abstract class BaseObjective_FloatValue : BaseObjective
{
    protected bool currentValueSet = false;
    protected float currentFloatValue = 0.0f;

    protected bool[] isValueSet = new bool[maxPlayers];
    protected float [] floatValues = new float[maxPlayers] { 0.0f, 0.0f };

    public override ObjectiveValueTypes GetObjectiveValueType()
    {
        return ObjectiveValueTypes.ObjectiveTypeFloat;
    }

    /// <summary>
    /// Draws a title row, a current-value row and one row per player, each 30 pixels tall, so yPos
    /// grows by 30 × (2 + maxPlayers) = 120 for two players.
    /// </summary>
    public override void OnGUI(int xPos, ref int yPos)
    {
        GUI.Label(new Rect(xPos, yPos, 500, 30), GetObjectiveType().ToString());
        yPos += 30;
        GUI.Label(new Rect(xPos + 30, yPos, 500, 30), "currentValue : " + (currentValueSet ? currentFloatValue.ToString() : "<Not set>"));
        yPos += 30;

        for (int i = 0; i < maxPlayers; ++i)
        {
            GUI.Label(new Rect(xPos + 30, yPos, 500, 30), "floatValues[" + i + "] : " + (isValueSet[i] ? floatValues[i].ToString() : "<Not set>"));
            yPos += 30;
        }
    }

    public override void ResetCurrentValue()
    {
        currentFloatValue = 0.0f;
        currentValueSet = false;
    }
        
    public override string GetFormattedValue(int in_playerIndex, bool in_bestValue)
    {
        // Example: a best of 12.3456 is formatted with the pattern 0.000 as 12.346 and inserted
        // into the localized ObjectiveResult_<type> string.
        float floatValue = in_bestValue ? floatValues[in_playerIndex] : currentFloatValue;
        return string.Format (Localization.instance.Get ("ObjectiveResult_" + GetObjectiveType ().ToString ()), floatValue.ToString ("0.000"));
    }
        
    /// <summary>
    /// Compares stored values only, without reading isValueSet, so two players who never recorded a
    /// value both hold 0.0 and count as tied.
    /// </summary>
    public override bool IsTied(int in_playerIndex)
    {
        for (int i = 0; i < maxPlayers; ++i)
        {
            if (i != in_playerIndex &&
                floatValues[i] != floatValues[in_playerIndex])
            {
                return false;
            }
        }

        return true;
    }

    public override float GetBestValueAsFloat(int in_playerIndex)
    {
        return floatValues[in_playerIndex];
    }

    public override float GetCurrentValueAsFloat()
    {
        return currentFloatValue;
    }

    /// <summary>
    /// Marks the value as set but leaves wasUpdated unchanged.
    /// </summary>
    public override void ForceValueFromFloat(int in_playerIndex, float in_floatValue)
    {
        floatValues[in_playerIndex] = in_floatValue;
        isValueSet[in_playerIndex] = true;
    }

    public override void FinalizeValue(int in_playerIndex)
    {
        // With the flag false, each submission already went through the commit path in the setter,
        // so there is nothing left to do.
        if (canChangeBeforeFinalize)
        {
            // The flag is cleared around the call so the setter takes its commit path and compares
            // currentFloatValue with the stored best; restoring it keeps later submissions in
            // current-only mode. Example for a smaller-wins objective: a current 11.0 against an
            // empty best stores 11.0 and raises wasUpdated, and a later current of 13.0 leaves the
            // best at 11.0.
            canChangeBeforeFinalize = false;
            SetFloatPlayerValue(in_playerIndex, currentFloatValue);
            canChangeBeforeFinalize = true;
        }
    }
}

/// <summary>
/// The int counterpart of the float base, with the same split between current and best values;
/// values forced from floats are floored.
/// </summary>
public abstract class BaseObjective_IntValue : BaseObjective
{
    protected bool currentValueSet = false;
    protected int currentIntValue = 0;

    protected bool[] isValueSet = new bool[maxPlayers];
    protected int[] intValues = new int[maxPlayers] { 0, 0 };

    public override ObjectiveValueTypes GetObjectiveValueType()
    {
        return ObjectiveValueTypes.ObjectiveTypeInt;
    }

    public override void OnGUI(int xPos, ref int yPos)
    {
        GUI.Label(new Rect(xPos, yPos, 500, 30), GetObjectiveType().ToString());
        yPos += 30;
        GUI.Label(new Rect(xPos + 30, yPos, 500, 30), "currentValue : " + (currentValueSet ? currentIntValue.ToString() : "<Not set>"));
        yPos += 30;

        for (int i = 0; i < maxPlayers; ++i)
        {
            GUI.Label(new Rect(xPos + 30, yPos, 500, 30), "intValues[" + i + "] : " + (isValueSet[i] ? intValues[i].ToString() : "<Not set>"));
            yPos += 30;
        }
    }

    public override void ResetCurrentValue()
    {
        currentIntValue = 0;
        currentValueSet = false;
    }

    /// <summary>
    /// The int goes straight into the localized format string, so no decimal pattern applies.
    /// </summary>
    public override string GetFormattedValue(int in_playerIndex, bool in_bestValue)
    {
        int intValue = in_bestValue ? intValues[in_playerIndex] : currentIntValue;
        return string.Format (Localization.instance.Get ("ObjectiveResult_" + GetObjectiveType ().ToString ()), intValue);
    }

    public override bool IsTied(int in_playerIndex)
    {
        for (int i = 0; i < maxPlayers; ++i)
        {
            if (i != in_playerIndex &&
                intValues[i] != intValues[in_playerIndex])
            {
                return false;
            }
        }
        
        return true;
    }

    public override float GetBestValueAsFloat(int in_playerIndex)
    {
        return intValues[in_playerIndex];
    }

    public override float GetCurrentValueAsFloat()
    {
        return currentIntValue;
    }

    public override void ForceValueFromFloat(int in_playerIndex, float in_floatValue)
    {
        // Rounds down: 4.9 becomes 4 and -0.5 becomes -1.
        intValues[in_playerIndex] = Mathf.FloorToInt(in_floatValue);
        isValueSet[in_playerIndex] = true;
    }

    public override void FinalizeValue(int in_playerIndex)
    {
        if (canChangeBeforeFinalize)
        {
            canChangeBeforeFinalize = false;
            SetIntPlayerValue(in_playerIndex, currentIntValue);
            canChangeBeforeFinalize = true;
        }
    }
}

/// <summary>
/// Each player either achieved the objective or did not, and a win requires this player alone to
/// hold true.
/// </summary>
public abstract class BaseObjective_BoolValue : BaseObjective
{
    protected bool currentBoolValue = false;

    protected bool[] boolValues = new bool[maxPlayers] { false, false };

    public override ObjectiveValueTypes GetObjectiveValueType()
    {
        return ObjectiveValueTypes.ObjectiveTypeBool;
    }

    /// <summary>
    /// Unlike the numeric setters, there is no better-than check and no current-only mode: every
    /// valid call overwrites both the player's value and the current one, and raises wasUpdated.
    /// </summary>
    public override void SetBoolPlayerValue(int in_playerIndex, bool in_value)
    {
        // Indices at or above maxPlayers are logged and dropped.
        if (in_playerIndex >= maxPlayers)
        {
            Debug.LogError("Invalid player index : " + in_playerIndex);
            return;
        }

        boolValues[in_playerIndex] = in_value;
        currentBoolValue = in_value;
        wasUpdated = true;
    }

    /// <summary>
    /// Draws nothing and leaves yPos unchanged.
    /// </summary>
    public override void OnGUI(int xPos, ref int yPos)
    {
    }

    public override void ResetCurrentValue()
    {
        currentBoolValue = false;
    }

    public override bool IsTied(int in_playerIndex)
    {
        for (int i = 0; i < maxPlayers; ++i)
        {
            if (i != in_playerIndex &&
                boolValues[i] != boolValues[in_playerIndex])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Example with two players: [true, false] makes player 0 the winner, while [true, true] and
    /// [false, false] give no winner.
    /// </summary>
    public override bool IsWinner(int in_playerIndex)
    {
        if (boolValues[in_playerIndex])
        {
            for (int i = 0; i < maxPlayers; ++i)
            {
                if (i != in_playerIndex &&
                    boolValues[i])
                {
                    return false;
                }
            }

            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Maps true to 1.0 and false to 0.0, which ForceValueFromFloat's 1.0 threshold maps back.
    /// </summary>
    public override float GetBestValueAsFloat(int in_playerIndex)
    {
        return boolValues[in_playerIndex] ? 1.0f : 0.0f;
    }

    public override float GetCurrentValueAsFloat()
    {
        return currentBoolValue ? 1.0f : 0.0f;
    }

    public override void ForceValueFromFloat(int in_playerIndex, float in_floatValue)
    {
        // Only values of 1.0 and above count as true, so 0.999 becomes false; wasUpdated is left
        // unchanged.
        boolValues[in_playerIndex] = in_floatValue >= 1.0f ? true : false;
    }

    /// <summary>
    /// Copies currentBoolValue into this player's slot. SetBoolPlayerValue does not read
    /// canChangeBeforeFinalize, so the write happens whenever the flag is set.
    /// </summary>
    public override void FinalizeValue(int in_playerIndex)
    {
        if (canChangeBeforeFinalize)
        {
            canChangeBeforeFinalize = false;
            SetBoolPlayerValue(in_playerIndex, currentBoolValue);
            canChangeBeforeFinalize = true;
        }
    }
}

/// <summary>
/// Lower is better. With canChangeBeforeFinalize false, a player's best is replaced only by a
/// smaller value or when none is set yet.
/// </summary>
public abstract class Objective_SmallestFloat : BaseObjective_FloatValue
{
    public override void SetFloatPlayerValue(int in_playerIndex, float in_value)
    {
        if (in_playerIndex >= maxPlayers)
        {
            Debug.LogError("Invalid player index : " + in_playerIndex);
            return;
        }

        if (!canChangeBeforeFinalize)
        {
            // Example: with a best of 10.0, submitting 9.5 stores 9.5 and raises wasUpdated, while
            // submitting 12.0 changes nothing.
            if (in_value < floatValues[in_playerIndex] ||
                !isValueSet[in_playerIndex])
            {
                floatValues[in_playerIndex] = in_value;
                isValueSet[in_playerIndex] = true;
                wasUpdated = true;
            }
        }

        // In current-only mode the current value is overwritten even by a worse submission, so it
        // holds the latest run. Otherwise it keeps the smallest value seen since the last reset.
        if (canChangeBeforeFinalize ||
            in_value < currentFloatValue ||
            !currentValueSet)
        {
            currentFloatValue = in_value;
            currentValueSet = true;
        }
    }

    /// <summary>
    /// A player loses to any other player who has a set value, when this player has none or the
    /// other's value is equal or lower. Ties therefore give no winner, and a player wins by default
    /// when no one else has a value. Example: [3.0, 5.0] makes player 0 win and player 1 lose.
    /// </summary>
    public override bool IsWinner(int in_playerIndex)
    {
        for (int i = 0; i < maxPlayers; ++i)
        {
            if (i != in_playerIndex && isValueSet[i])
            {
                if (!isValueSet[in_playerIndex] || floatValues[i] <= floatValues[in_playerIndex])
                {
                    return false;
                }
            }
        }

        return true;
    }
}

/// <summary>
/// Higher is better; mirrors Objective_SmallestFloat with the comparisons reversed.
/// </summary>
public abstract class Objective_LargestFloat : BaseObjective_FloatValue
{
    public override void SetFloatPlayerValue(int in_playerIndex, float in_value)
    {
        if (in_playerIndex >= maxPlayers)
        {
            Debug.LogError("Invalid player index : " + in_playerIndex);
            return;
        }

        if (!canChangeBeforeFinalize)
        {
            if (in_value > floatValues[in_playerIndex] ||
                !isValueSet[in_playerIndex])
            {
                floatValues[in_playerIndex] = in_value;
                isValueSet[in_playerIndex] = true;
                wasUpdated = true;
            }
        }

        if (canChangeBeforeFinalize ||
            in_value > currentFloatValue ||
            !currentValueSet)
        {
            currentFloatValue = in_value;
            currentValueSet = true;
        }
    }

    /// <summary>
    /// Only other players with a set value are compared, and any of them with an equal or higher
    /// value makes this player lose, so equal values give no winner.
    /// </summary>
    public override bool IsWinner(int in_playerIndex)
    {
        for (int i = 0; i < maxPlayers; ++i)
        {
            if (i != in_playerIndex && isValueSet[i])
            {
                if (floatValues[i] >= floatValues[in_playerIndex])
                {
                    return false;
                }
            }
        }

        return true;
    }
}

/// <summary>
/// The int version of the higher-is-better rules in Objective_LargestFloat.
/// </summary>
public abstract class Objective_LargestInt : BaseObjective_IntValue
{
    public override void SetIntPlayerValue(int in_playerIndex, int in_value)
    {
        if (in_playerIndex >= maxPlayers)
        {
            Debug.LogError("Invalid player index : " + in_playerIndex);
            return;
        }

        if (!canChangeBeforeFinalize)
        {
            if (in_value > intValues[in_playerIndex] ||
                !isValueSet[in_playerIndex])
            {
                intValues[in_playerIndex] = in_value;
                isValueSet[in_playerIndex] = true;
                wasUpdated = true;
            }
        }

        if (canChangeBeforeFinalize ||
            in_value > currentIntValue ||
            !currentValueSet)
        {
            currentIntValue = in_value;
            currentValueSet = true;
        }
    }

    /// <summary>
    /// An equal value from another player with a set value returns false, so ties give no winner.
    /// </summary>
    public override bool IsWinner(int in_playerIndex)
    {
        for (int i = 0; i < maxPlayers; ++i)
        {
            if (i != in_playerIndex && isValueSet[i])
            {
                if (intValues[i] >= intValues[in_playerIndex])
                {
                    return false;
                }
            }
        }

        return true;
    }
}

/// <summary>
/// The int version of the lower-is-better rules in Objective_SmallestFloat, including the rule that
/// a player needs a set value to beat a player who has one.
/// </summary>
public abstract class Objective_SmallestInt : BaseObjective_IntValue
{
    public override void SetIntPlayerValue(int in_playerIndex, int in_value)
    {
        if (in_playerIndex >= maxPlayers)
        {
            Debug.LogError("Invalid player index : " + in_playerIndex);
            return;
        }

        if (!canChangeBeforeFinalize)
        {
            if (in_value < intValues[in_playerIndex] ||
                !isValueSet[in_playerIndex])
            {
                intValues[in_playerIndex] = in_value;
                isValueSet[in_playerIndex] = true;
                wasUpdated = true;
            }
        }

        if (canChangeBeforeFinalize ||
            in_value < currentIntValue ||
            !currentValueSet)
        {
            currentIntValue = in_value;
            currentValueSet = true;
        }
    }

    public override bool IsWinner(int in_playerIndex)
    {
        for (int i = 0; i < maxPlayers; ++i)
        {
            if (i != in_playerIndex && isValueSet[i])
            {
                // Winner is the one with less value
                if (!isValueSet[in_playerIndex] || intValues[i] <= intValues[in_playerIndex])
                {
                    return false;
                }
            }
        }

        return true;
    }
}
