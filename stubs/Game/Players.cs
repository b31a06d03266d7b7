// Stand-in for the game's round and player types (not the game's code): a player that walks, falls,
// jumps and takes fall damage, looks through its camera, presses E on the trigger in view, left-clicks
// with the held item, and grabs, drops and pockets items.
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    private void Awake() => Instance = this;
    private void Start() { }
}

public class MenuManager : MonoBehaviour
{
    private void Start() { }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput;
    private void Awake() => Instance = this;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public GameNetcodeStuff.PlayerControllerB[] allPlayerScripts = new GameNetcodeStuff.PlayerControllerB[0];
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    public Camera activeCamera;
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);
    private void Awake() => Instance = this;
    private void Start() => Sync.Start();
    public void ShipLeave()
    {
        Debug.Log("[ship] the ship leaves.");
        Sync.Leave();
    }
    private void OnDestroy() { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        private const float WalkSpeed = 4.5f, JumpSpeed = 5f, HurtSpeed = 10f, Reach = 3f, EyeHeight = 2f;

        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead;
        public int health = 100;
        public Camera gameplayCamera;
        public Sprite grabItemIcon;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public InteractTrigger hoveringOverTrigger;
        /// <summary>Vertical speed, metres a second (negative when falling); fallValue is the same.</summary>
        public float fallValue, fallValueUncapped;
        /// <summary>Set while a fall is fast enough to hurt on landing.</summary>
        public bool takingFallDamage;

        private Vector3? _walkTo;
        private string _tip;

        public bool IsLocal => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;
        public bool Walking => _walkTo.HasValue;

        private void Awake()
        {
            var cam = new GameObject("PlayerCamera");
            cam.transform.SetParent(transform, false);
            cam.transform.localPosition = Vector3.up * EyeHeight;
            gameplayCamera = cam.AddComponent<Camera>();
        }

        public void LookAt(Vector3 point)
        {
            Vector3 d = point - gameplayCamera.transform.position;
            Vector3 flat = Vector3.ProjectOnPlane(d, Vector3.up);
            if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
            gameplayCamera.transform.rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        public void WalkTo(Vector3 point) => _walkTo = point;

        private static InputAction Action(string name) => IngamePlayerSettings.Instance.playerInput.actions.FindAction(name);

        private void Update()
        {
            if (!IsLocal || isPlayerDead) return;
            Move(Time.deltaTime);
            Sync.Moved(this);
            Hover();
            if (Action("Interact").WasPressedThisFrame() && hoveringOverTrigger != null && hoveringOverTrigger.interactable)
                hoveringOverTrigger.Interact(transform);
            if (Action("ActivateItem").WasPressedThisFrame() && currentlyHeldObjectServer != null)
                currentlyHeldObjectServer.UseItemOnClient(true);
        }

        private void Move(float dt)
        {
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Vector3 pos = transform.position;
            if (_walkTo.HasValue)
            {
                Vector3 to = Vector3.ProjectOnPlane(_walkTo.Value - pos, Vector3.up);
                float step = Mathf.Max(0f, Mathf.Clamp(to.magnitude, 0f, WalkSpeed * dt));
                Vector3 dir = to.normalized;
                if (Physics.Raycast(pos + Vector3.up * 0.7f, dir, step + 0.3f, mask, QueryTriggerInteraction.Ignore) ||
                    Physics.Raycast(pos + Vector3.up * 1.8f, dir, step + 0.3f, mask, QueryTriggerInteraction.Ignore))
                {
                    Debug.Log($"[player] blocked at {pos}.");
                    _walkTo = null;
                }
                else pos += dir * step;
                if (to.magnitude <= step + 1e-3f) _walkTo = null;
            }
            // Standing: the ground within a step's height below is followed; otherwise the player falls.
            float drop = Mathf.Max(0f, -fallValueUncapped * dt);
            if (fallValueUncapped <= 0f && Physics.Raycast(pos + Vector3.up * 0.6f, Vector3.down, out RaycastHit g, 0.65f + drop, mask, QueryTriggerInteraction.Ignore))
            {
                pos.y = g.point.y;
                if (takingFallDamage) Hurt((int)(20f + (-fallValueUncapped - HurtSpeed) * 10f));
                takingFallDamage = false;
                fallValue = fallValueUncapped = 0f;
                if (Action("Jump").WasPressedThisFrame()) fallValue = fallValueUncapped = JumpSpeed;
            }
            else
            {
                pos.y += fallValueUncapped * dt;
                fallValue = fallValueUncapped += Physics.gravity.y * dt;
                if (fallValueUncapped < -HurtSpeed) takingFallDamage = true;
            }
            transform.position = pos;
        }

        private void Hurt(int damage)
        {
            health -= damage;
            Debug.Log($"[player] {playerUsername} took {damage} fall damage, health {Mathf.Max(0, health)}.");
            if (health > 0) return;
            isPlayerDead = true;
            Debug.Log($"[player] {playerUsername} died.");
        }

        // The trigger in view and in reach; its tip is printed whenever it changes.
        private void Hover()
        {
            Transform cam = gameplayCamera.transform;
            hoveringOverTrigger = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, Reach, 1 << LayerMask.NameToLayer("InteractableObject"), QueryTriggerInteraction.Collide)
                ? hit.collider.GetComponent<InteractTrigger>() : null;
            InteractTrigger t = hoveringOverTrigger;
            string tip = t == null ? null : t.interactable ? t.hoverTip : t.disabledHoverTip;
            if (tip != _tip && (tip != null || _tip != null)) Debug.Log($"[hover] {tip ?? "(nothing)"}");
            _tip = tip;
        }

        public void GrabObject(GrabbableObject item)
        {
            if (currentlyHeldObjectServer != null) PocketHeldItem();
            int slot = System.Array.IndexOf(ItemSlots, null);
            if (slot < 0) return;
            currentItemSlot = slot;
            ItemSlots[slot] = currentlyHeldObjectServer = item;
            item.isHeld = true;
            item.isPocketed = false;
            item.playerHeldBy = this;
            item.hasHitGround = false;
            Debug.Log($"[player] {playerUsername} holds {item.itemProperties.itemName}.");
            Sync.Item(this, 0, item);
        }

        public void PocketHeldItem()
        {
            if (currentlyHeldObjectServer == null) return;
            Sync.Item(this, 1, currentlyHeldObjectServer);
            currentlyHeldObjectServer.isPocketed = true;
            currentlyHeldObjectServer = null;
        }

        /// <summary>
        /// All four arguments are ignored and the item always falls from where it is; in the game,
        /// placeObject puts it at placePosition under parentObjectTo.
        /// </summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            Sync.Item(this, 2, item);
            ItemSlots[currentItemSlot] = currentlyHeldObjectServer = null;
            item.isHeld = item.isPocketed = false;
            item.playerHeldBy = null;
            item.fallTime = 0f;
            item.FallFromHere();
        }
    }
}
