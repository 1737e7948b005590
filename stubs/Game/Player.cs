// Stand-in for the host game's player controller, its dead body and its voice playback settings: health, death,
// teleports, the inventory and the state the game keeps on a player. Not the game's code; written from the
// plug-in's callers.
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Imitates the game's player controller as plain state fields plus the damage, death, item and
/// teleport calls the plug-in makes. DamagePlayer lowers health and hands off to KillPlayer at
/// zero. KillPlayer marks the local copy dead through Die, which drops the items and leaves a body.
/// The server and client RPC methods then run as direct calls, so the carryable body and the death
/// reach other players only when this peer is the server. CauseOfDeath keeps just four of the
/// game's many causes, so its integer values do not match the game's.
/// </summary>
public enum CauseOfDeath { Unknown, Blast, Mauling, Strangulation }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";
        public bool disconnectedMidGame;

        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public CauseOfDeath causeOfDeath;
        public bool criticallyInjured;
        public bool hasBeenCriticallyInjured;
        public bool bleedingHeavily;
        public DeadBodyInfo deadBody;
        public bool setPositionOfDeadPlayer;
        public Transform overrideGameOverSpectatePivot;
        public float isInGameOverAnimation;
        public bool hasBegunSpectating;
        public PlayerControllerB spectatedPlayerScript;
        public bool isFreeCamera;

        public bool isInsideFactory;
        public bool isInElevator = true;
        public bool isInHangarShipRoom = true;
        public bool parentedToElevatorLastFrame;
        public Transform physicsParent;
        public Transform overridePhysicsParent;
        public Transform lastSyncedPhysicsParent;
        public bool snapToServerPosition;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool twoHandedAnimation;
        public bool activatingItem;
        public bool isGrabbingObjectAnimation;
        public bool queueDiscardObject;
        public bool equippedUsableItemQE;
        public bool holdingWalkieTalkie;
        public bool speakingToWalkieTalkie;
        public float carryWeight = 1f;
        public Transform localItemHolder;
        public Transform serverItemHolder;

        public EnemyAI inAnimationWithEnemy;
        public EnemyAI enemyWaitingForBodyRagdoll;
        public InteractTrigger currentTriggerInAnimationWith;
        public InteractTrigger hoveringOverTrigger;
        public bool inSpecialInteractAnimation;
        public bool freeRotationInInteractAnimation;
        public bool disableSyncInAnimation;
        public bool inShockingMinigame;
        public bool isClimbingLadder;
        public bool clampLooking;
        public bool inVehicleAnimation;
        public bool isCrouching;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool disableInteract;
        public bool jetpackControls;
        public int shipTeleporterId = -1;

        public bool isSinking;
        public bool isUnderwater;
        public float sinkingValue;
        public int sourcesCausingSinking;
        public float hinderedMultiplier = 1f;
        public int isMovementHindered;
        public Vector3 externalForces;
        public Vector3 externalForceAutoFade;
        public float averageVelocity;
        public Vector3 velocityLastFrame;
        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage;
        public float sprintMeter = 1f;
        public bool isExhausted;
        public bool isSprinting;
        public float drunkness;
        public float drunknessInertia;
        public float poison;
        public float poisonInertia;
        public bool overridePoisonValue;
        public bool voiceMuffledByEnemy;

        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialMenu;
        public SpecialHUDMenu currentSpecialMenu;
        public QuickMenuManager quickMenuManager;
        public TextMeshProUGUI cursorTip;
        public Image sprintMeterUI;

        public Camera gameplayCamera;
        public CharacterController thisController;
        public Light nightVisionRadar;
        public Light helmetLight;
        public AudioSource statusEffectAudio;
        public AudioListener activeAudioListener;
        public AudioReverbFilter activeAudioReverbFilter;
        public AudioReverbTrigger currentAudioTrigger;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public Animator playerBodyAnimator;
        public Animator mapRadarDotAnimator;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public MeshRenderer mapRadarDirectionIndicator;
        public Camera playerScreen;
        public Transform localVisor;
        public Transform localVisorTargetPoint;
        public bool localArmsMatchCamera;
        public ParticleSystem beamUpParticle;
        public GameObject[] bodyBloodDecals = new GameObject[0];

        private Coroutine grabObjectCoroutine;
        private bool isCameraDisabled;
        private bool grabbedObjectValidated;
        private bool grabInvalidated;
        private bool throwingObject;
        private bool waitingToDropItem;
        private bool wasUnderwaterLastFrame;
        private GrabbableObject currentlyGrabbingObject;

        bool IsLocalPlayer => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

        public void Update()
        {
            // The game's Update also runs movement, looking, sprinting and falling each frame;
            // this stub only refreshes the hover tip.
            if (IsLocalPlayer && isPlayerControlled && !isPlayerDead) SetHoverTipAndCurrentInteractTrigger();
        }

        /// <summary>The local player looks at nothing interactable: the hover tip is cleared.</summary>
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            // This only clears the tip. The game's version casts a ray from the camera to find
            // interact triggers and grabbable items and sets the tip from what it hits.
            hoveringOverTrigger = null;
            if (cursorTip != null) cursorTip.text = "";
        }

        /// <summary>A player can die except while the ship is in orbit.</summary>
        public bool AllowPlayerDeath() => StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase;

        /// <summary>Lowers health; at 0 the player dies, below 10 the player is critically injured.</summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled || !AllowPlayerDeath()) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            if (health < 10 && !criticallyInjured) MakeCriticallyInjured(true);
            if (IsLocalPlayer && HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
        }

        /// <summary>Marks the player dead, drops what it carries, leaves a body, and tells every peer.</summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            Die(spawnBody, causeOfDeath, deathAnimation, positionOffset);
            if (IsLocalPlayer && HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(0, false);
            // A plain call: on a client KillPlayerServerRpc returns at once, so no carryable body
            // is spawned and the other peers are not told. A Netcode ServerRpc would run this on
            // the server instead.
            KillPlayerServerRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
        }

        void Die(bool spawnBody, CauseOfDeath cause, int deathAnimation, Vector3 positionOffset)
        {
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            causeOfDeath = cause;
            criticallyInjured = bleedingHeavily = false;
            DropAllHeldItems();
            if (spawnBody) SpawnDeadBody(deathAnimation, positionOffset);
        }

        void SpawnDeadBody(int deathAnimation, Vector3 positionOffset)
        {
            var round = StartOfRound.Instance;
            var prefab = round != null && deathAnimation >= 0 && deathAnimation < round.playerRagdolls.Count ? round.playerRagdolls[deathAnimation] : null;
            var body = prefab != null ? Instantiate(prefab, transform.position + positionOffset, transform.rotation) : new GameObject("Player body");
            if (prefab == null) body.transform.position = transform.position + positionOffset;
            deadBody = body.GetComponent<DeadBodyInfo>() ?? body.AddComponent<DeadBodyInfo>();
            deadBody.playerScript = this;
            deadBody.playerObjectId = (int)playerClientId;
            deadBody.causeOfDeath = causeOfDeath;
        }

        /// <summary>Server: the carryable body is spawned, then every peer learns of the death.</summary>
        public void KillPlayerServerRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            if (!IsServer) return;
            var round = StartOfRound.Instance;
            if (spawnBody && round != null && round.ragdollGrabbableObjectPrefab != null && playerId >= 0 && playerId < round.allPlayerScripts.Length)
            {
                var player = round.allPlayerScripts[playerId];
                var body = Instantiate(round.ragdollGrabbableObjectPrefab, player.transform.position + positionOffset, Quaternion.identity, round.propsContainer);
                var grab = body.GetComponent<RagdollGrabbableObject>();
                if (grab != null)
                {
                    grab.bodyID = playerId;
                    grab.isInFactory = player.isInsideFactory;
                    if (player.deadBody != null) player.deadBody.grabBodyObject = grab;
                }
                var network = body.GetComponent<NetworkObject>();
                if (network != null) network.Spawn(false);
            }
            KillPlayerClientRpc(playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, positionOffset);
        }

        /// <summary>Every peer: the player is dead on this peer too, and the living crew is counted again.</summary>
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            var round = StartOfRound.Instance;
            if (round == null || playerId < 0 || playerId >= round.allPlayerScripts.Length) return;
            var player = round.allPlayerScripts[playerId];
            if (player != null && !player.isPlayerDead) player.Die(spawnBody, (CauseOfDeath)causeOfDeath, deathAnimation, positionOffset);
            round.CountLivingPlayers();
            round.allPlayersDead = round.livingPlayers == 0;
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
            if (enable) hasBeenCriticallyInjured = true;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            averageVelocity = 0f;
            velocityLastFrame = Vector3.zero;
            if (enableController && thisController != null) thisController.enabled = true;
        }

        public void Crouch(bool crouch)
        {
            isCrouching = crouch;
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("crouching", crouch);
        }

        /// <summary>Makes the slot current; an item given for it is put into the slot first. The previous item is pocketed.</summary>
        private void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (slot < 0 || slot >= ItemSlots.Length) return;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            var previous = currentlyHeldObjectServer;
            var item = ItemSlots[slot];
            currentItemSlot = slot;
            if (previous != null && previous != item) previous.isPocketed = true;
            currentlyHeldObjectServer = currentlyHeldObject = item;
            isHoldingObject = item != null;
            twoHanded = false;
            if (item == null) return;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = false;
            item.EquipItem();
        }

        /// <summary>Drops the held item where it is, or places it at placePosition (in parentObjectTo's space when given).</summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var item = currentlyHeldObjectServer;
            if (item == null) return;
            var round = StartOfRound.Instance;
            var position = !placeObject ? item.transform.position
                : parentObjectTo != null ? parentObjectTo.transform.TransformPoint(placePosition) : placePosition;
            bool inElevator = isInElevator, inShipRoom = isInHangarShipRoom;
            var parent = inElevator && round != null ? round.elevatorTransform : round != null ? round.propsContainer : null;
            var target = parent != null ? parent.InverseTransformPoint(position) : position;
            item.isInFactory = isInsideFactory;
            SetObjectAsNoLongerHeld(inElevator, inShipRoom, target, item, (int)transform.eulerAngles.y);
        }

        /// <summary>
        /// The item leaves the player's hands and comes to rest at targetFloorPosition, in the ship's space when dropped
        /// in the elevator and in the props container's space otherwise.
        /// </summary>
        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
        {
            if (dropObject == null) return;
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == dropObject) ItemSlots[i] = null;
            if (ItemOnlySlot == dropObject) ItemOnlySlot = null;
            if (currentlyHeldObjectServer == dropObject) currentlyHeldObjectServer = null;
            if (currentlyHeldObject == dropObject) currentlyHeldObject = null;
            isHoldingObject = currentlyHeldObjectServer != null;
            if (dropObject.itemProperties != null) carryWeight = Mathf.Clamp(carryWeight - (dropObject.itemProperties.weight - 1f), 1f, 10f);
            var round = StartOfRound.Instance;
            var parent = droppedInElevator && round != null ? round.elevatorTransform : round != null ? round.propsContainer : null;
            dropObject.transform.SetParent(parent, true);
            dropObject.isHeld = dropObject.heldByPlayerOnServer = dropObject.isPocketed = false;
            dropObject.playerHeldBy = null;
            dropObject.parentObject = null;
            dropObject.isInElevator = droppedInElevator;
            dropObject.isInShipRoom = droppedInShipRoom;
            dropObject.EnablePhysics(true);
            dropObject.startFallingPosition = dropObject.transform.localPosition;
            dropObject.targetFloorPosition = targetFloorPosition;
            if (floorYRot >= 0) dropObject.transform.rotation = Quaternion.Euler(0f, floorYRot, 0f);
            dropObject.fallTime = 0f;
        }

        /// <summary>Every carried item falls to the floor where the player stands.</summary>
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false, bool keepCurrentItem = false, bool setInElevator = false,
            Vector3 dropPosition = default, NetworkObject parentTo = null, bool droppedInElevator = false, bool droppedInShipRoom = false, int floorYRot = -1)
        {
            var round = StartOfRound.Instance;
            foreach (var item in ItemSlots.Concat(new[] { ItemOnlySlot }).ToArray())
            {
                if (item == null || keepCurrentItem && item == currentlyHeldObjectServer) continue;
                var parent = isInElevator && round != null ? round.elevatorTransform : round != null ? round.propsContainer : null;
                var position = item.transform.position;
                item.isInFactory = isInsideFactory;
                SetObjectAsNoLongerHeld(isInElevator, isInHangarShipRoom, parent != null ? parent.InverseTransformPoint(position) : position, item);
                if (!itemsFall) item.fallTime = 1f;
            }
            isHoldingObject = currentlyHeldObjectServer != null;
            twoHanded = false;
            carryWeight = 1f;
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            if (gObject == null) return;
            gObject.isInShipRoom = droppedInShipRoom;
            gObject.isInElevator = droppedInElevator;
        }

        public void ResetPlayerBloodObjects(bool resetBodyBlood = true)
        {
            if (!resetBodyBlood) return;
            foreach (var decal in bodyBloodDecals) if (decal != null) decal.SetActive(false);
        }

        public void ResetZAndXRotation()
        {
            var euler = transform.localEulerAngles;
            transform.localEulerAngles = new Vector3(0f, euler.y, 0f);
        }

        public void DisableJetpackControlsLocally() { jetpackControls = false; }

        /// <summary>Shows or hides the renderers of the player's model; disableLocalArms also hides the first-person arms.</summary>
        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            foreach (var renderer in playerObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer != thisPlayerModelArms) renderer.enabled = enable;
            if (disableLocalArms && thisPlayerModelArms != null) thisPlayerModelArms.enabled = false;
        }

        /// <summary>Moves the player's audio listener onto that object.</summary>
        public void ChangeAudioListenerToObject(GameObject addToObject)
        {
            if (activeAudioListener == null || addToObject == null) return;
            activeAudioListener.transform.SetParent(addToObject.transform, false);
            activeAudioListener.transform.localPosition = Vector3.zero;
        }

        public void SetInSpecialMenu(bool setInMenu, SpecialHUDMenu menuType = SpecialHUDMenu.OldPhone)
        {
            inSpecialMenu = setInMenu;
            currentSpecialMenu = menuType;
        }

        public void UpdateSpecialAnimationValue(bool specialAnimation, short yVal = 0, float timed = 0f, bool climbingLadder = false)
        {
            inSpecialInteractAnimation = specialAnimation;
            isClimbingLadder = climbingLadder;
        }
    }
}

/// <summary>A player's voice playback: the audio source the player's voice plays from.</summary>
public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public AudioSource voiceAudio;

    public void InitializeComponents()
    {
        if (voiceAudio == null) voiceAudio = GetComponent<AudioSource>();
    }
}

/// <summary>A dead player's body left where the player died; grabBodyObject is its carryable item.</summary>
public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public int playerObjectId;
    public CauseOfDeath causeOfDeath;
    public ParticleSystem beamUpParticle;
    public GrabbableObject grabBodyObject;
}
