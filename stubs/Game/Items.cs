// Stand-in for the host game's items: the item asset, its battery, the grabbable base, the map
// device and the dead-body item. Plain state changes named by each method; written from the
// plug-in's callers. Ship devices live in ShipDevices.cs, hazards and the desk in Hazards.cs.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public int creditsWorth;
    public int highestSalePercentage = 80;
    public float weight = 1f;
    public float verticalOffset;
    public bool requiresBattery;
    public bool itemIsTrigger;
    /// <summary>For a trigger item, the share of a full battery each use takes.</summary>
    public float batteryUsage = 0.1f;
    public bool automaticallySetUsingPower = true;
    public bool syncUseFunction;
    public bool saveItemVariable;
    public bool canBeInspected;
    public string[] toolTips = new string[0];
}

[System.Serializable]
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float charge)
    {
        empty = isEmpty;
        this.charge = charge;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld;
    public bool heldByPlayerOnServer;
    public bool isPocketed;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isInFactory;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool isBeingUsed;
    public Battery insertedBattery;
    /// <summary>0 when the item starts falling, 1 once it rests at targetFloorPosition (in its parent's space).</summary>
    public float fallTime = 1f;
    public bool hasHitGround;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    bool falling;

    public virtual void Start()
    {
        // Each item keeps its own battery, never the prefab's.
        if (insertedBattery != null) insertedBattery = new Battery(insertedBattery.empty, insertedBattery.charge);
        else if (itemProperties != null && itemProperties.requiresBattery) insertedBattery = new Battery(false, 1f);
        if (fallTime < 1f) targetFloorPosition = FloorBelow();
    }

    public virtual void Update()
    {
        if (isHeld || fallTime >= 1f) { falling = false; return; }
        if (!falling) { falling = true; startFallingPosition = transform.localPosition; }
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f) hasHitGround = true;
    }

    public virtual void LateUpdate()
    {
        if (!isHeld || parentObject == null) return;
        transform.position = parentObject.position;
        transform.rotation = parentObject.rotation;
    }

    /// <summary>The floor under the item (its own and held colliders ignored), in its parent's space.</summary>
    Vector3 FloorBelow()
    {
        var start = StartOfRound.Instance;
        var floor = transform.position;
        float nearest = float.MaxValue;
        if (start != null)
            foreach (var hit in Physics.RaycastAll(transform.position, Vector3.down, 80f, start.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform) || hit.distance >= nearest) continue;
                nearest = hit.distance;
                floor = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
            }
        return transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (var collider in GetComponentsInChildren<Collider>(true)) collider.enabled = enable;
    }

    /// <summary>The local client's side of a grab: the item is now held.</summary>
    public void GrabItemOnClient()
    {
        isHeld = true;
        isPocketed = false;
        hasHitGround = false;
        fallTime = 1f;
    }

    public virtual void EquipItem() => isPocketed = false;

    public virtual void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used;

    /// <summary>
    /// A use by the holder: refused with a flat battery; a trigger item takes its battery share
    /// and activates once, any other item toggles being used on press.
    /// </summary>
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (itemProperties == null) return;
        if (itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty)) return;
        if (itemProperties.itemIsTrigger)
        {
            if (itemProperties.requiresBattery)
            {
                insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - itemProperties.batteryUsage);
                insertedBattery.empty = insertedBattery.charge <= 0f;
            }
            ItemActivate(true, buttonDown);
            return;
        }
        if (buttonDown) isBeingUsed = !isBeingUsed;
        ItemActivate(isBeingUsed, buttonDown);
    }

    public void SyncBatteryServerRpc(int charge)
    {
        if (IsServer) SyncBatteryClientRpc(charge);
    }

    /// <summary>Every peer takes the charge, in percent, as a new battery.</summary>
    public void SyncBatteryClientRpc(int charge) => insertedBattery = new Battery(charge <= 0, charge / 100f);

    /// <summary>A plain item saves no variable.</summary>
    public virtual int GetItemDataToSave() => 0;

    public virtual void LoadItemSaveData(int saveData) { }
}

/// <summary>The handheld map: using it shows the ship's map screen on its own screen.</summary>
public class MapDevice : GrabbableObject
{
    public ManualCameraRenderer mapScreen;
    public bool showingMap;

    public override void Start()
    {
        base.Start();
        if (StartOfRound.Instance != null) mapScreen = StartOfRound.Instance.mapScreen;
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        showingMap = buttonDown && mapScreen != null;
    }

    public override void EquipItem()
    {
        base.EquipItem();
        if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = true;
    }
}

/// <summary>A player's body as a carryable item; bodyID is the player's id.</summary>
public class RagdollGrabbableObject : GrabbableObject
{
    public int bodyID;
}
