/*
 * Loads the embedded asset bundle, icon and sound clips, then builds the kit's network prefab and
 * store item by copying a vanilla one-handed item. Load must run first, because BuildPrefab needs
 * KitAsset and a live NetworkManager. BuildPrefab also sets AudioTemplate, which Source later uses
 * for every zipline sound. The Item it produces is what the shop, ApplyPrice and Spawn work with,
 * and the Make and Play helpers each do nothing when the asset or clip they need failed to load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GameNetcodeStuff;
using LethalLib.Modules;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace CargoZipline;

internal static class Registry
{
    /// <summary>
    /// Null until BuildPrefab succeeds; it is both the build-once guard and the condition Spawn
    /// checks before spawning.
    /// </summary>
    public static GameObject Prefab { get; private set; }

    internal static GameObject KitAsset { get; private set; }

    internal static GameObject PostAsset { get; private set; }

    internal static GameObject TrolleyAsset { get; private set; }

    internal static Material CableMat { get; private set; }

    internal static AudioClip PlantClip { get; private set; }

    internal static AudioClip TwangClip { get; private set; }

    internal static AudioClip RollClip { get; private set; }

    internal static AudioClip ClipClip { get; private set; }

    internal static AudioClip TakeDownClip { get; private set; }

    internal static AudioClip ArriveClip { get; private set; }

    /// <summary>
    /// Stays null if the PNG resource is missing or fails to decode, in which case the item keeps
    /// the template item's icon.
    /// </summary>
    internal static Sprite Icon { get; private set; }

    /// <summary>The vanilla item's audio source the kit is built from; every zipline sound borrows its spatial-audio settings.</summary>
    internal static AudioSource AudioTemplate { get; private set; }

    /// <summary>
    /// Because this parent is inactive, the kit prefab under it is never active in the scene while
    /// it waits to be instantiated.
    /// </summary>
    private static GameObject _container;

    /// <summary>
    /// Stops the kit from being registered with the shop a second time.
    /// </summary>
    private static bool _shopRegistered;

    public static Item Item { get; private set; }

    /// <summary>
    /// Applied both to the model's scale and to the box collider's offset and size, so the collider
    /// keeps matching the model.
    /// </summary>
    private const float KitScale = 0.85f;

    /// <summary>Vanilla items the kit prefers to be based on, in order.</summary>
    private static readonly string[] Templates = { "Pro-flashlight", "Flashlight", "Walkie-talkie" };

    /// <summary>
    /// Points the model's forward (+Z) axis up in the kit's space, with its up (+Y) axis along +X.
    /// </summary>
    private static readonly Quaternion HoldTurn = Quaternion.LookRotation(Vector3.up, Vector3.right);

    /// <summary>
    /// The model's offset inside the kit; the collider centre and the scan node are placed relative
    /// to it too.
    /// </summary>
    private static readonly Vector3 HoldSeat = new(0.045f, 0.11f, 0.02f);

    public static void Load()
    {
        try
        {
            using (Stream s = Res("cargo_zipline"))
            {
                AssetBundle b = s != null ? AssetBundle.LoadFromStream(s) : null;
                if (b == null)
                {
                    Plugin.Log.LogError("Zipline: the embedded bundle is missing.");
                    // Returning here leaves every asset and clip null.
                    return;
                }
                KitAsset = b.LoadAsset<GameObject>("ZiplineKitModel");
                PostAsset = b.LoadAsset<GameObject>("ZiplinePost");
                TrolleyAsset = b.LoadAsset<GameObject>("ZiplineTrolley");
                CableMat = b.LoadAsset<Material>("M_Zip_Cable");
                TraversalShared.Fx.Init(b.LoadAsset<Material>("M_Zip_Puff"), b.LoadAsset<Material>("M_Zip_Spark"));
            }
            using (Stream s = Res("icon_item.png"))
            {
                if (s != null)
                {
                    MemoryStream ms = new();
                    s.CopyTo(ms);
                    // The 2×2 size is only a starting size; LoadImage resizes the texture to the
                    // PNG's real dimensions.
                    Texture2D t = new(2, 2, TextureFormat.RGBA32, false) { name = "ZiplineIcon" };
                    if (ImageConversion.LoadImage(t, ms.ToArray()))
                    {
                        // The sprite covers the whole texture, with its pivot at the centre.
                        Icon = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
                    }
                }
            }
            PlantClip = TraversalShared.Wav.Load(Res("zip_plant.wav"), "ZipPlant");
            TwangClip = TraversalShared.Wav.Load(Res("zip_twang.wav"), "ZipTwang");
            RollClip = TraversalShared.Wav.Load(Res("zip_roll.wav"), "ZipRoll");
            ClipClip = TraversalShared.Wav.Load(Res("zip_clip.wav"), "ZipClip");
            TakeDownClip = TraversalShared.Wav.Load(Res("zip_takedown.wav"), "ZipTakeDown");
            ArriveClip = TraversalShared.Wav.Load(Res("zip_arrive.wav"), "ZipArrive");
            Plugin.Log.LogInfo($"Zipline: assets loaded (kit {KitAsset != null}, post {PostAsset != null}, trolley {TrolleyAsset != null}, "
                + $"cable {CableMat != null}, icon {Icon != null}).");
        }
        catch (Exception ex)
        {
            // A failure partway through keeps whatever loaded before it and leaves the rest null,
            // without breaking the plugin's Awake.
            Plugin.Log.LogError($"Zipline: assets failed to load: {ex}");
        }
    }

    /// <summary>
    /// The resource name is the namespace plus the file name, for example
    /// "CargoZipline.zip_plant.wav"; the call returns null when no resource has that name.
    /// </summary>
    private static Stream Res(string name)
        => System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Registry).Namespace + "." + name);

    /// <summary>A stake at its foot, its plate aimed down the line.</summary>
    internal static GameObject MakePost(Transform parent, Vector3 foot, Vector3 toward, string name)
    {
        if (PostAsset == null)
        {
            return null;
        }
        // Flattening the direction keeps the stake upright. If the far point sits within 1 cm
        // horizontally of the foot (a squared length under 1e-4), the stake faces world forward
        // instead.
        Vector3 flat = Vector3.ProjectOnPlane(toward - foot, Vector3.up);
        Quaternion rot = Quaternion.LookRotation(flat.sqrMagnitude > 1e-4f ? flat.normalized : Vector3.forward, Vector3.up);
        GameObject stake = UnityEngine.Object.Instantiate(PostAsset, foot, rot, parent);
        stake.name = name;
        // NameToLayer returns -1 for an unknown layer; in that case the stake keeps the prefab's
        // layer.
        int layer = LayerMask.NameToLayer("Colliders");
        CapsuleCollider col = stake.AddComponent<CapsuleCollider>();
        // In the stake's own space the capsule runs from the foot up to 3 m, 6 cm in radius.
        col.center = new Vector3(0f, 1.5f, 0f);
        col.height = 3f;
        col.radius = 0.06f;
        if (layer >= 0)
        {
            stake.layer = layer;
        }
        return stake;
    }

    /// <summary>One named trolley, every renderer casting shadows.</summary>
    internal static GameObject MakeTrolley(string name)
    {
        if (TrolleyAsset == null)
        {
            return null;
        }
        // Created without a parent at the asset's own pose; placing it is up to the caller.
        GameObject t = UnityEngine.Object.Instantiate(TrolleyAsset);
        t.name = name;
        // Inactive children are included, so parts that are shown later cast shadows too.
        foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
        return t;
    }

    /// <summary>A spatial sound source, matching the vanilla item's.</summary>
    internal static AudioSource Source(GameObject go, bool loop)
    {
        // With spatialBlend set to 1 the sound is fully 3D. If no template was found, only the 35
        // m reach is set and everything else keeps Unity's defaults.
        AudioSource a = go.AddComponent<AudioSource>();
        a.playOnAwake = false;
        a.loop = loop;
        a.spatialBlend = 1f;
        AudioSource t = AudioTemplate;
        if (t != null)
        {
            a.outputAudioMixerGroup = t.outputAudioMixerGroup;
            a.rolloffMode = t.rolloffMode;
            a.minDistance = t.minDistance;
            // For example, a template reach of 20 m becomes 35 m, while 50 m stays 50 m.
            a.maxDistance = Mathf.Max(t.maxDistance, 35f); // the cable is longer than a few steps
            a.dopplerLevel = t.dopplerLevel;
            if (t.rolloffMode == AudioRolloffMode.Custom)
            {
                // Setting rolloffMode does not carry the curve with it, so the custom curve is
                // copied explicitly.
                a.SetCustomCurve(AudioSourceCurveType.CustomRolloff, t.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
        }
        else
        {
            a.maxDistance = 35f;
        }
        return a;
    }

    /// <summary>A one-shot at a point of its own; monsters' hearing is <see cref="Noise"/>'s job.</summary>
    internal static void PlayAt(AudioClip clip, Vector3 at, float volume)
    {
        if (clip == null)
        {
            return;
        }
        // Each sound gets its own object, destroyed 0.2 s after the clip ends: a 1.5 s clip is
        // gone after 1.7 s.
        GameObject h = new("ZiplineSound");
        h.transform.position = at;
        // The caller's volume is scaled by the local setting, so 0.8 at a setting of 1.5 plays at
        // 1.2.
        Source(h, false).PlayOneShot(clip, volume * Plugin.Volume.Value);
        UnityEngine.Object.Destroy(h, clip.length + 0.2f);
    }

    /// <summary>Monster hearing, at the given loudness.</summary>
    internal static void Noise(Vector3 at, float loudness = 0.5f)
    {
        // A range of zero, or no RoundManager, means no monster hears anything.
        float r = Net.NoiseRange;
        if (RoundManager.Instance != null && r > 0f)
        {
            RoundManager.Instance.PlayAudibleNoise(at, r, loudness, 0, false, 0);
        }
    }

    /// <summary>The kit's network prefab and its store item, built on a vanilla one-handed item.</summary>
    internal static void BuildPrefab()
    {
        // Both patched Start methods can call this, and the guard makes the second call do
        // nothing.
        if (Prefab != null)
        {
            return;
        }
        if (KitAsset == null)
        {
            Plugin.Log.LogError("Zipline: no model, so no item.");
            return;
        }
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null)
        {
            Plugin.Log.LogError("Zipline: no NetworkManager at GameNetworkManager.Start.");
            return;
        }

        // Only registered network prefabs that carry a GrabbableObject with item properties are
        // candidates.
        List<GrabbableObject> candidates = manager.NetworkConfig.Prefabs.Prefabs
            .Select(p => p.Prefab != null ? p.Prefab.GetComponent<GrabbableObject>() : null)
            .Where(g => g != null && g.itemProperties != null)
            .ToList();
        // The names in Templates are tried in order, so if Pro-flashlight is absent but Flashlight
        // is present, Flashlight is used. If none of the names match, the first one-handed
        // candidate of any kind is used.
        GrabbableObject template = Templates
            .Select(n => candidates.FirstOrDefault(g => g.itemProperties.itemName == n))
            .FirstOrDefault(g => g != null)
            ?? candidates.FirstOrDefault(g => !g.itemProperties.twoHanded);
        if (template == null)
        {
            Plugin.Log.LogError("Zipline: no vanilla item to base the kit on.");
            return;
        }

        _container = new GameObject("CargoZipline.Prefabs");
        _container.SetActive(false);
        _container.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(_container);

        GameObject kit = new("CargoZiplineKit");
        kit.transform.SetParent(_container.transform, false);
        kit.layer = template.gameObject.layer;
        kit.tag = template.gameObject.tag;
        NetworkObject net = kit.AddComponent<NetworkObject>();
        // Netcode matches network prefabs between host and clients by GlobalObjectIdHash, so the
        // value is derived from a fixed string and comes out the same on every run.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
            .SetValue(net, StableHash("zenlebex.lethalcompany.cargozipline.CargoZiplineKit"));

        AudioSource vanillaAudio = template.GetComponent<AudioSource>();
        AudioSource kitAudio = kit.AddComponent<AudioSource>();
        kitAudio.playOnAwake = false;
        if (vanillaAudio != null)
        {
            // This is the only place AudioTemplate is set; if the template item has no
            // AudioSource, it stays null for Source.
            AudioTemplate = vanillaAudio;
            kitAudio.outputAudioMixerGroup = vanillaAudio.outputAudioMixerGroup;
            kitAudio.spatialBlend = vanillaAudio.spatialBlend;
            kitAudio.rolloffMode = vanillaAudio.rolloffMode;
            kitAudio.minDistance = vanillaAudio.minDistance;
            kitAudio.maxDistance = Mathf.Max(vanillaAudio.maxDistance, 30f);
            kitAudio.dopplerLevel = vanillaAudio.dopplerLevel;
            kitAudio.volume = vanillaAudio.volume;
            if (vanillaAudio.rolloffMode == AudioRolloffMode.Custom)
            {
                kitAudio.SetCustomCurve(AudioSourceCurveType.CustomRolloff, vanillaAudio.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
        }

        // The model is placed in local space under the kit, and every part takes the kit's layer,
        // which is the template item's layer.
        GameObject model = UnityEngine.Object.Instantiate(KitAsset, kit.transform, false);
        model.name = "Model";
        model.transform.localRotation = HoldTurn;
        model.transform.localPosition = HoldSeat;
        model.transform.localScale = Vector3.one * KitScale;
        foreach (Transform part in model.GetComponentsInChildren<Transform>(true))
        {
            part.gameObject.layer = kit.layer;
        }

        BoxCollider box = kit.AddComponent<BoxCollider>();
        // The offset is scaled and turned by HoldTurn before being added to HoldSeat, so it
        // follows the model's pose. The size is only scaled: 0.451 × 0.85 ≈ 0.383 along x.
        box.center = HoldSeat + HoldTurn * (new Vector3(0.032f, -0.205f, 0f) * KitScale);
        box.size = new Vector3(0.451f, 0.29f, 0.467f) * KitScale;
        Collider vanillaCollider = template.GetComponent<Collider>();
        box.isTrigger = vanillaCollider != null && vanillaCollider.isTrigger;

        ScanNodeProperties vanillaScan = template.GetComponentInChildren<ScanNodeProperties>(true);
        if (vanillaScan != null)
        {
            // Cloning the template's scan node keeps its other scan settings; only the text, value
            // and type are replaced, and the node sits at the box centre.
            ScanNodeProperties scan = UnityEngine.Object.Instantiate(vanillaScan.gameObject, kit.transform, false).GetComponent<ScanNodeProperties>();
            scan.transform.localPosition = box.center;
            scan.headerText = "Zipline kit";
            scan.subText = "Two stakes, 60 m of cable.";
            scan.scrapValue = 0;
            scan.nodeType = 0;
        }

        Item vanillaItem = template.itemProperties;
        // Instantiating the ScriptableObject makes a copy, so none of these edits touch the
        // vanilla item.
        Item = UnityEngine.Object.Instantiate(vanillaItem);
        Item.name = "CargoZiplineItem";
        Item.itemName = "Zipline kit";
        if (Icon != null)
        {
            Item.itemIcon = Icon;
        }
        Item.spawnPrefab = kit;
        Item.isScrap = false;
        Item.minValue = Item.maxValue = 0;
        // Taken from the config when the item is built; the host's ApplyPrice can change it later.
        Item.creditsWorth = Plugin.Price.Value;
        Item.highestSalePercentage = 80;
        Item.twoHanded = false;
        Item.twoHandedAnimation = false;
        Item.requiresBattery = false;
        Item.itemIsTrigger = false;
        Item.automaticallySetUsingPower = false;
        Item.isConductiveMetal = true;
        Item.isDefensiveWeapon = false;
        Item.holdButtonUse = false;
        Item.syncUseFunction = false;
        Item.saveItemVariable = false;
        Item.canBeGrabbedBeforeGameStart = true;
        // Emptying these stops the kit from inheriting the template's variants, spawn groups and
        // tooltips.
        Item.meshVariants = new Mesh[0];
        Item.materialVariants = new Material[0];
        Item.spawnPositionTypes = new List<ItemGroup>();
        Item.toolTips = new string[0];
        Item.weight = 1.14f;
        Item.verticalOffset = 0.3f;
        Item.restingRotation = new Vector3(0f, 0f, 90f);

        ZiplineKit grabbable = kit.AddComponent<ZiplineKit>();
        grabbable.itemProperties = Item;
        grabbable.grabbable = true;
        grabbable.grabbableToEnemies = true;
        grabbable.isInFactory = false;
        grabbable.scrapValue = 0;
        grabbable.mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();

        // Prefab is set before the network and shop registration. If either of those throws, the
        // guard still stops any later retry.
        Prefab = kit;
        manager.AddNetworkPrefab(kit);
        RegisterWithLethalLib();
        Plugin.Log.LogInfo("Zipline: item built from \"" + vanillaItem.itemName + "\" (hold anim " + Item.grabAnim + ").");
    }

    private static void RegisterWithLethalLib()
    {
        if (_shopRegistered)
        {
            return;
        }
        TerminalNode info = ScriptableObject.CreateInstance<TerminalNode>();
        info.name = "CargoZiplineInfo";
        info.clearPreviousText = true;
        info.displayText = "ZIPLINE KIT\n\nTwo anchor stakes and a steel cable.\n\nAim at the ground and press [LMB] to plant stake A. Walk up to 60 m away, with a clear line between them, and plant stake B. The cable strings itself.\n\nLook at the cable and press [E] to ride it: fast downhill, a slow crank uphill. Jump to let go.\nHold scrap and press [E] at the cable to clip it on: it runs to the far end on its own.\n\nTake it down with [LMB] at a stake. It comes down by itself when the ship leaves.\n\n";
        // The info node becomes the item's terminal description, and the price comes from the
        // config.
        Items.RegisterShopItem(Item, null, null, info, Plugin.Price.Value);
        _shopRegistered = true;
    }

    /// <summary>The host's price, on the item and on the terminal's copy of it.</summary>
    internal static void ApplyPrice(int price)
    {
        // A price of zero or below leaves the item at its previous price.
        if (Item == null || price <= 0)
        {
            return;
        }
        Item.creditsWorth = price;
        // Without a Terminal in the scene, only the item itself is repriced. Matching is by name,
        // so every catalogue entry named like the kit gets the new price.
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal?.buyableItemsList == null)
        {
            return;
        }
        foreach (Item item in terminal.buyableItemsList)
        {
            if (item != null && item.itemName == Item.itemName)
            {
                item.creditsWorth = price;
            }
        }
    }

    /// <summary>A kit in front of the player, for Mod Menu.</summary>
    internal static string Spawn(PlayerControllerB player)
    {
        if (Prefab == null || player == null)
        {
            return null;
        }
        // The kit appears 1.2 m in front of the player and 0.5 m up.
        Vector3 at = player.transform.position + player.transform.forward * 1.2f + Vector3.up * 0.5f;
        RoundManager round = RoundManager.Instance;
        // The kit is parented under the round's scrap container when there is one, and sits at the
        // scene root otherwise.
        Transform parent = round != null && round.spawnedScrapContainer != null ? round.spawnedScrapContainer : null;
        GameObject kit = UnityEngine.Object.Instantiate(Prefab, at, Quaternion.identity, parent);
        kit.SetActive(true);
        GrabbableObject grabbable = kit.GetComponent<GrabbableObject>();
        if (grabbable != null)
        {
            grabbable.fallTime = 0f;
        }
        // Passing false for destroyWithScene keeps the networked kit alive across scene changes.
        kit.GetComponent<NetworkObject>().Spawn(false);
        Plugin.Log.LogInfo($"Zipline: kit spawned at {at} (Mod Menu).");
        // The message is returned to the menu; null means nothing was spawned.
        return "spawned a zipline kit";
    }

    private static uint StableHash(string s)
    {
        using MD5 md5 = MD5.Create();
        // Takes the first four bytes of the MD5 of the UTF-8 string, so the same name always
        // yields the same id.
        return BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0);
    }
}
