// Stand-in for the game's item, store and HUD types (not the game's code): items that are held, fall to
// the floor when let go, and are bought at the terminal; tips and noises print one line each.
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public bool isScrap, twoHanded, twoHandedAnimation, requiresBattery, itemIsTrigger, automaticallySetUsingPower;
    public bool isConductiveMetal, isDefensiveWeapon, holdButtonUse, syncUseFunction, saveItemVariable, canBeGrabbedBeforeGameStart;
    public int minValue, maxValue, creditsWorth, highestSalePercentage = 80;
    public float weight = 1f, verticalOffset;
    public string grabAnim = "HoldLung";
    public Vector3 restingRotation;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public System.Collections.Generic.List<ItemGroup> spawnPositionTypes;
    public string[] toolTips;
}

public class ItemGroup : ScriptableObject { }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int scrapValue, nodeType;
}

public class GrabbableObject : NetworkBehaviour
{
    /// <summary>Metres a second at which a let-go item drops to its floor point.</summary>
    private const float FallSpeed = 9f;

    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isInFactory = true, deactivated;
    public bool isHeld, isHeldByEnemy, isPocketed, reachedFloorTarget, hasHitGround;
    public int scrapValue, floorYRot = -1;
    public float fallTime;
    public Vector3 startFallingPosition, targetFloorPosition;
    public MeshRenderer mainObjectRenderer;
    public PlayerControllerB playerHeldBy;

    private Vector3 Local(Vector3 world) => transform.parent != null ? transform.parent.InverseTransformPoint(world) : world;

    public virtual void Start() => FallFromHere();

    /// <summary>Sets the fall from where the item is down to the floor below it.</summary>
    internal void FallFromHere()
    {
        startFallingPosition = Local(transform.position);
        targetFloorPosition = Local(GetItemFloorPosition(transform.position));
    }

    /// <summary>A let-go item runs from startFallingPosition to targetFloorPosition (both in its parent's space).</summary>
    public virtual void Update()
    {
        if (isHeld || isHeldByEnemy || fallTime >= 1f) return;
        float d = Mathf.Max(0.05f, Vector3.Distance(startFallingPosition, targetFloorPosition));
        fallTime = Mathf.Clamp01(fallTime + Time.deltaTime * FallSpeed / d);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        reachedFloorTarget = hasHitGround = fallTime >= 1f;
    }

    /// <summary>A held item sits in its holder's hand.</summary>
    public virtual void LateUpdate()
    {
        if (!isHeld || playerHeldBy == null) return;
        Transform cam = playerHeldBy.gameplayCamera.transform;
        transform.SetPositionAndRotation(cam.position + cam.forward * 0.4f + Vector3.down * 0.35f, cam.rotation);
    }

    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition.sqrMagnitude == 0f) startPosition = transform.position;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        return Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f)
            : startPosition;
    }

    /// <summary>The left click with this item in hand.</summary>
    public void UseItemOnClient(bool buttonDown = true) => ItemActivate(true, buttonDown);

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

public class RagdollGrabbableObject : GrabbableObject { }

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip, disabledHoverTip;
    public Sprite hoverIcon;
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, holdInteraction, interactCooldown = true;
    public InteractEvent onInteract;

    public void Interact(Transform playerTransform) => onInteract?.Invoke(playerTransform.GetComponent<PlayerControllerB>());
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int buyItemIndex = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public Item[] buyableItemsList = new Item[0];
    public int groupCredits;

    private void Awake() => terminalNodes ??= ScriptableObject.CreateInstance<TerminalNodesList>();

    private void Start() { }

    /// <summary>A typed word: an item's word buys it for its price, and it is delivered beside the terminal.</summary>
    public string Submit(string word)
    {
        if (Sync.IsClient) return Sync.Buy(word);
        TerminalNode node = terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == word.Trim().ToLowerInvariant())?.specialKeywordResult;
        if (node == null || node.buyItemIndex < 0 || node.buyItemIndex >= buyableItemsList.Length) return $"no item is sold as \"{word}\".";
        Item item = buyableItemsList[node.buyItemIndex];
        if (groupCredits < item.creditsWorth) return $"{item.itemName} costs {item.creditsWorth}; you have {groupCredits} credits.";
        groupCredits -= item.creditsWorth;
        GameObject g = Instantiate(item.spawnPrefab, transform.position + Vector3.right * 2f + Vector3.up, Quaternion.identity, null);
        g.SetActive(true);
        g.GetComponent<NetworkObject>().Spawn();
        Sync.State();
        return $"bought {item.itemName} for {item.creditsWorth} credits ({groupCredits} left), delivered at {g.transform.position}.";
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    private void Awake() => Instance = this;

    /// <summary>
    /// Only logs the header and body, with the other arguments ignored; the game shows the tip on
    /// its HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Debug.Log($"[tip] {headerText}: {bodyText}");
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public Transform spawnedScrapContainer;
    private void Awake() => Instance = this;

    /// <summary>
    /// Only logs, with most arguments ignored; in the game, nearby enemies hear this noise.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) =>
        Debug.Log($"[noise] at {noisePosition} range {noiseRange:F1} loudness {noiseLoudness:F2}");
}
