/*
 * Drives a pickup in a level. At Start it registers itself with GameManager's collectible lists
 * and applies the reset state. A car trigger contact then records a replay event and calls DoGrab,
 * which plays sound and particles, updates the level's grab counters and hides the object.
 * OnLevelReset restores visibility, flags and material, and shows collectedMaterial for
 * ReachTheEnd or PartUnlock pickups that GameManager reports as owned. OnLevelSuccess commits a
 * grabbed ReachTheEnd pickup. During replay, DoGrab is driven by ReplayEvent_CollectibleGrabbed
 * instead of the trigger.
 */
using UnityEngine;

public class Collectible : MonoBehaviour
{
    public enum CollectibleSoundType
    {
        SoundEasy,
        SoundMedium,
        SoundHard,
        SoundGift,
        SoundNone
    }

    public CollectibleType collectibleType;
    public GameObject pointMesh;
    public Material collectedMaterial;
    public CollectibleSoundType soundType;
    public ParticleSystem emitterPrefabCollected;
    /// <summary>
    /// Added to collectiblesGrabbedInCurrentLevel for Accumulatable pickups; for example, pickups
    /// worth 1, 1 and 5 give a running total of 7.
    /// </summary>
    public int pointsValue = 1;
    /// <summary>
    /// Applied in Start only when greater than zero, so the default -1 leaves the render queue
    /// alone; the change is made on the Material object itself, so every renderer using it sees it.
    /// </summary>
    public int collectedMaterialRenderQueueOverride = -1;
    public CollectibleDifficulty difficulty = CollectibleDifficulty.Collectible_Gear_None;
    /// <summary>
    /// Spawned on the first grab and destroyed on level reset; Unity's overloaded null check
    /// reports a destroyed object as null, so the next grab spawns a fresh one.
    /// </summary>
    private ParticleSystem emitterCollected = null;

    /// <summary>
    /// Captured at Start and put back on reset unless the pickup counts as owned.
    /// </summary>
    private Material originalMaterial = null;
    private bool grabbed = false;
    /// <summary>
    /// Set at reset when GameManager reports the pickup as already owned, unlike grabbed, which is
    /// set by DoGrab in the current run.
    /// </summary>
    private bool collected = false;
    private MeshRenderer myRenderer;

    public bool IsGrabbed()
    {
        return (grabbed);
    }

    public bool IsGrabbedOrCollected()
    {
        return ((grabbed) || (collected));
    }

    void Start()
    {
        // Takes the first MeshRenderer on this object or its children; Start and OnLevelReset both
        // use it without a null check, so one must exist.
        myRenderer = ((MeshRenderer)GetComponentInChildren(typeof(MeshRenderer)));
        originalMaterial = myRenderer.sharedMaterial;

        // In a Challenge whose first objective counts collectibles, a ReachTheEnd pickup becomes
        // Accumulatable before registration, so it joins the accumulatable list and stays visible
        // in OnLevelReset.
        if ((collectibleType == CollectibleType.ReachTheEnd) && (IsCollectibleObjective()))
        {
            collectibleType = CollectibleType.Accumulatable;
        }

        if (collectibleType == CollectibleType.Accumulatable)
        {
            GameManager.Instance.accumulatableCollectiblesInLevel.Add(this);
        }

        GameManager.Instance.allCollectiblesInLevel.Add(this);

        // Gears are stored at the integer value of their difficulty, so a later gear with the same
        // difficulty replaces an earlier one.
        if ((collectibleType == CollectibleType.ReachTheEnd) && (difficulty != CollectibleDifficulty.Collectible_Gear_None))
        {
            GameManager.Instance.allGearsInLevel[(int)difficulty] = this;
        }

        OnLevelReset(GameManager.Instance.vehicle.levelName);

        if (collectedMaterialRenderQueueOverride > 0)
        {
            collectedMaterial.renderQueue = collectedMaterialRenderQueueOverride;
        }
    }

    bool IsCollectibleObjective()
    {
        bool ret = false;

        // Only the first objective is checked, and only in Challenge games that have at least one
        // objective.
        if ((GameManager.Instance.gameType == GameType.Challenge) && (ObjectiveManager.Instance.currentObjectives.Count > 0))
        {
            if (ObjectiveManager.Instance.currentObjectives[0].GetObjectiveType() == ObjectiveTypes.MostCollectibles)
            {
                ret = true;
            }
            if (ObjectiveManager.Instance.currentObjectives[0].GetObjectiveType() == ObjectiveTypes.LeastCollectibles)
            {
                ret = true;
            }
        }

        return (ret);
    }

    public void OnLevelReset(string in_levelName)
    {
        // Visible in every non-Challenge game; in a Challenge only Accumulatable pickups under a
        // collectible-count objective are shown.
        gameObject.SetActive((GameManager.Instance.gameType != GameType.Challenge) || ((collectibleType == CollectibleType.Accumulatable) && (IsCollectibleObjective())));

        grabbed = false;
        collected = false;

        if (emitterCollected != null)
        {
            DestroyObject(emitterCollected.gameObject);
        }

        if (pointMesh != null)
        {
            pointMesh.SetActive(collectibleType == CollectibleType.Accumulatable);
        }

        // ReachTheEnd ownership is looked up by type and difficulty, PartUnlock by level only;
        // Accumulatable pickups always get the original material back.
        if ((collectibleType == CollectibleType.ReachTheEnd) && (GameManager.Instance.HasCollectible(in_levelName, collectibleType, difficulty)))
        {
            collected = true;
            myRenderer.sharedMaterial = collectedMaterial;
        }
        else if ((collectibleType == CollectibleType.PartUnlock) && (GameManager.Instance.IsPartUnlockedForLevel(in_levelName)))
        {
            collected = true;
            myRenderer.sharedMaterial = collectedMaterial;
        }
        else
        {
            myRenderer.sharedMaterial = originalMaterial;
        }
    }

    public void OnLevelSuccess(string in_levelName)
    {
        // Only ReachTheEnd pickups grabbed in this run are committed, and the achievement check
        // runs after the commit.
        if (collectibleType == CollectibleType.ReachTheEnd)
        {
            if (grabbed)
            {
                GameManager.Instance.CollectCollectible(in_levelName, this);
                GameManager.Instance.CheckForCollectibleAchievements(in_levelName);
            }
        }
    }

    public void DoGrab()
    {
        // No sound plays when the audio engine is not initialized, and SoundNone matches no case.
        if (AkSoundEngine.IsInitialized())
        {
            switch (soundType)
            {
                case CollectibleSoundType.SoundEasy:
                    AkSoundEngine.PostEvent(AK.EVENTS.GEAR_EASY_COLLECT, gameObject);
                    break;

                case CollectibleSoundType.SoundMedium:
                    AkSoundEngine.PostEvent(AK.EVENTS.GEAR_MEDIUM_COLLECT, gameObject);
                    break;

                case CollectibleSoundType.SoundHard:
                    AkSoundEngine.PostEvent(AK.EVENTS.GEAR_HARD_COLLECT, gameObject);
                    break;

                case CollectibleSoundType.SoundGift:
                    AkSoundEngine.PostEvent(AK.EVENTS.GIFT_COLLECT, gameObject);
                    break;
            }
        }

        if (emitterPrefabCollected != null)
        {
            // The emitter is reused across grabs, and enableEmission is set on every grab.
            if (emitterCollected == null)
            {
                GameObject go = ((GameObject)Instantiate(emitterPrefabCollected.gameObject));
                emitterCollected = go.particleSystem;
                emitterCollected.transform.parent = transform.parent;
                emitterCollected.transform.position = transform.position;
                emitterCollected.transform.rotation = Quaternion.identity;
                emitterCollected.Play();
            }

            emitterCollected.enableEmission = true;
        }

        // In replay only the ReachTheEnd counter advances; points, objective submissions and part
        // unlocks happen in live play only.
        if (GameManager.Instance.vehicle.replayManager.showingReplay)
        {
            if (collectibleType == CollectibleType.ReachTheEnd)
            {
                GameManager.Instance.reachTheEndGrabbedInCurrentLevel++;
            }
        }
        else
        {
            switch (collectibleType)
            {
                case CollectibleType.Accumulatable:
                    GameManager.Instance.collectiblesGrabbedInCurrentLevel += pointsValue;
                    // The same running total is submitted to both the most-collectibles and
                    // least-collectibles objectives for the local player.
                    ObjectiveManager.Instance.SubmitObjectiveValue(ObjectiveTypes.MostCollectibles, GameManager.Instance.GetLocalPlayerIndex(), GameManager.Instance.collectiblesGrabbedInCurrentLevel);
                    ObjectiveManager.Instance.SubmitObjectiveValue(ObjectiveTypes.LeastCollectibles, GameManager.Instance.GetLocalPlayerIndex(), GameManager.Instance.collectiblesGrabbedInCurrentLevel);
                    break;

                case CollectibleType.ReachTheEnd:
                    GameManager.Instance.reachTheEndGrabbedInCurrentLevel++;
                    break;

                case CollectibleType.PartUnlock:
                    GameManager.Instance.giftGrabbedInCurrentLevel = true;
                    if (GameManager.Instance.UnlockPartForLevel(GameManager.Instance.vehicle.levelName))
                    {
                        LevelData levelData = LevelsManager.Instance.GetLevelData(GameManager.Instance.vehicle.levelName);
                        MainMenuManager.instance.partUnlockedPanel.DisplayForPart(levelData.partUnlock);
                    }
                    break;
            }
        }

        // Deactivating the object stops further trigger callbacks until OnLevelReset turns it back
        // on.
        grabbed = true;
        gameObject.SetActive(false);
    }

    public void OnTriggerEnter(Collider in_other)
    {
        // Grabs during replay arrive through recorded events, so live collisions are ignored then.
        if (GameManager.Instance.vehicle.replayManager.showingReplay)
        {
            return;
        }

        if (grabbed == false)
        {
            // The event is registered before DoGrab and names the pickup only by type and
            // difficulty.
            GameManager.Instance.vehicle.replayManager.RegisterEvent(new ReplayEvent_CollectibleGrabbed(this.collectibleType, this.difficulty));
            DoGrab();
        }
    }

    void OnPartUnlockClosed()
    {
    }
}
