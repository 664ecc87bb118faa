/*
 * Tracks which visual effects come from weapons and magic shields and hands each spawned instance
 * to a per-object visual controller. EffectCatalog is filled by walking item, attack, projectile,
 * area and shield data, and it records a stage for each effect list and each prefab name. Harmony
 * patches on game methods both feed the catalog and report new instances through Plugin.Observe.
 * Plugin queues those instances in pending, turns them into VisualState entries in LateUpdate and
 * applies the per-stage VisualOptions each frame, disposing entries whose object is gone. Shield
 * stages can be handed to another plugin through a bit mask; their objects are parked until
 * control returns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EffectsControl
{
    /// <summary>
    /// Builds lookup tables from game data so that spawned instances can be classified later: each
    /// effect list and each prefab name gets an EffectStage. The first stage recorded wins, except
    /// that shield stages always overwrite.
    /// </summary>
    public sealed class EffectCatalog
    {
        /// <summary>
        /// Keyed weakly on EffectList objects, so registration does not keep lists alive. Values
        /// are boxed in StageBox because the table only accepts reference-type values.
        /// </summary>
        private ConditionalWeakTable<EffectList, StageBox> lists =
            new ConditionalWeakTable<EffectList, StageBox>();
        /// <summary>
        /// Maps the prefab names (without the clone suffix) of objects carrying a Projectile or Aoe
        /// to the stage they should be controlled as.
        /// </summary>
        private readonly Dictionary<string, EffectStage> projectiles =
            new Dictionary<string, EffectStage>(StringComparer.Ordinal);
        /// <summary>
        /// Maps every visited prefab name, projectiles included, to its visual stage; TryEffect
        /// reads it.
        /// </summary>
        private readonly Dictionary<string, EffectStage> effects =
            new Dictionary<string, EffectStage>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the prefabs already walked, which stops repeated and cyclic recursion between
        /// Visit, RegisterProjectile and RegisterAoe.
        /// </summary>
        private readonly HashSet<GameObject> visited = new HashSet<GameObject>();
        /// <summary>
        /// Counts the lists added to the weak table, because the table itself exposes no count.
        /// </summary>
        private int registeredLists;

        public int ListCount { get { return registeredLists; } }
        public int ProjectileCount { get { return projectiles.Count; } }

        public void Clear()
        {
            // Replacing the table drops every list association at once.
            lists = new ConditionalWeakTable<EffectList, StageBox>();
            registeredLists = 0;
            projectiles.Clear();
            effects.Clear();
            visited.Clear();
        }

        /// <summary>
        /// Looks up the stage recorded for this exact list object. On a miss, stage is set to
        /// Launch and false is returned, so callers must check the result.
        /// </summary>
        public bool TryList(EffectList list, out EffectStage stage)
        {
            StageBox box;
            if (list != null && lists.TryGetValue(list, out box))
            {
                stage = box.Stage;
                return true;
            }

            stage = EffectStage.Launch;
            return false;
        }

        public bool TryProjectile(GameObject instance, out EffectStage stage)
        {
            return TryInstance(projectiles, instance, out stage);
        }

        public bool TryEffect(GameObject instance, out EffectStage stage)
        {
            return TryInstance(effects, instance, out stage);
        }

        /// <summary>
        /// Instances are matched by name, so any clone of a registered prefab maps to the prefab's
        /// stage. A destroyed or null object yields false.
        /// </summary>
        private static bool TryInstance(Dictionary<string, EffectStage> prefabs,
            GameObject instance, out EffectStage stage)
        {
            stage = EffectStage.Launch;
            if (!instance)
                return false;

            return prefabs.TryGetValue(PrefabName(instance.name), out stage);
        }

        /// <summary>
        /// For example, "Arrow(Clone)" gives "Arrow". A name without the suffix is returned
        /// unchanged, and only one trailing suffix is removed.
        /// </summary>
        private static string PrefabName(string name)
        {
            const string suffix = "(Clone)";
            return name.EndsWith(suffix, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - suffix.Length)
                : name;
        }

        /// <summary>
        /// Only these item types count as weapons. A null item or missing shared data is rejected,
        /// which lets the patches pass their arguments straight in.
        /// </summary>
        public static bool IsWeapon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;

            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                   type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                   type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
                   type == ItemDrop.ItemData.ItemType.Bow ||
                   type == ItemDrop.ItemData.ItemType.Ammo ||
                   type == ItemDrop.ItemData.ItemType.AmmoNonEquipable ||
                   type == ItemDrop.ItemData.ItemType.Attach_Atgeir;
        }

        /// <summary>
        /// Walks every effect list and spawned prefab reachable from a weapon's shared data;
        /// non-weapons are ignored.
        /// </summary>
        public void RegisterItem(ItemDrop.ItemData item)
        {
            if (!IsWeapon(item))
                return;

            var shared = item.m_shared;
            RegisterAttack(shared.m_attack);
            RegisterAttack(shared.m_secondaryAttack);
            Add(shared.m_startEffect, EffectStage.Launch);
            Add(shared.m_holdStartEffect, EffectStage.Launch);
            Add(shared.m_trailStartEffect, EffectStage.Launch);
            // Trigger effects of area attacks are classed as impacts and all others as launches.
            // With no primary attack data, it falls back to Launch.
            Add(shared.m_triggerEffect, shared.m_attack != null &&
                shared.m_attack.m_attackType == Attack.AttackType.Area
                    ? EffectStage.Impact
                    : EffectStage.Launch);
            Add(shared.m_hitEffect, EffectStage.Impact);
            Add(shared.m_hitTerrainEffect, EffectStage.Impact);
            // Objects spawned on hit are given Impact, and Visit recurses into them.
            Visit(shared.m_spawnOnHit, EffectStage.Impact);
            Visit(shared.m_spawnOnHitTerrain, EffectStage.Impact);
        }

        /// <summary>
        /// Performs the same walk for one attack. The projectile prefab is the only entry visited
        /// as Flight, so its own hit effects, reached via RegisterProjectile, become Impact.
        /// </summary>
        public void RegisterAttack(Attack attack)
        {
            if (attack == null)
                return;

            Add(attack.m_startEffect, EffectStage.Launch);
            Add(attack.m_trailStartEffect, EffectStage.Launch);
            Add(attack.m_burstEffect, EffectStage.Launch);
            Add(attack.m_triggerEffect, attack.m_attackType == Attack.AttackType.Area
                ? EffectStage.Impact
                : EffectStage.Launch);
            Add(attack.m_hitEffect, EffectStage.Impact);
            Add(attack.m_hitTerrainEffect, EffectStage.Impact);
            Visit(attack.m_attackProjectile, EffectStage.Flight);
            Visit(attack.m_spawnOnTrigger, EffectStage.Impact);
            Visit(attack.m_spawnOnHit, EffectStage.Impact);
        }

        /// <summary>
        /// Called for prefabs found by Visit and for live projectiles from the patches; every
        /// effect a projectile spawns on hit is an impact.
        /// </summary>
        public void RegisterProjectile(Projectile projectile)
        {
            Add(projectile.m_hitEffects, EffectStage.Impact);
            Add(projectile.m_hitWaterEffects, EffectStage.Impact);
            Add(projectile.m_spawnOnHitEffects, EffectStage.Impact);
            Visit(projectile.m_spawnOnHit, EffectStage.Impact);
            foreach (var child in projectile.m_randomSpawnOnHit)
                Visit(child, EffectStage.Impact);
        }

        /// <summary>
        /// Area objects and everything they spawn are treated entirely as impacts.
        /// </summary>
        public void RegisterAoe(Aoe aoe)
        {
            Add(aoe.m_hitEffects, EffectStage.Impact);
            Add(aoe.m_initiateEffect, EffectStage.Impact);
            Add(aoe.m_chainEffects, EffectStage.Impact);
            Visit(aoe.m_chainObj, EffectStage.Impact);
            Visit(aoe.m_spawnOnHitTerrain, EffectStage.Impact);
        }

        /// <summary>
        /// All four shield effect lists are registered as Shield, which Add allows to overwrite an
        /// earlier weapon stage.
        /// </summary>
        public void RegisterShield(SE_Shield shield)
        {
            Add(shield.m_startEffects, EffectStage.Shield);
            Add(shield.m_hitEffects, EffectStage.Shield);
            Add(shield.m_breakEffects, EffectStage.Shield);
            Add(shield.m_stopEffects, EffectStage.Shield);
        }

        /// <summary>
        /// Shield status effects register as Shield. A reaction effect is recognized only by its
        /// prefab name, and its start effects are registered as NorthernVengeance. Any other status
        /// effect is ignored.
        /// </summary>
        public void RegisterShieldStatus(StatusEffect effect)
        {
            var shield = effect as SE_Shield;
            if (shield != null)
                RegisterShield(shield);
            else if (effect is SE_React && PrefabName(effect.name) == "Staff_FrostOrbs")
                Add(effect.m_startEffects, EffectStage.NorthernVengeance);
        }


        /// <summary>
        /// Lists with no prefabs are skipped entirely. A list seen before keeps its first stage
        /// unless the new stage is a shield stage, but its prefabs are still visited with the new
        /// stage either way.
        /// </summary>
        private void Add(EffectList list, EffectStage stage)
        {
            if (list == null || list.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0)
                return;

            StageBox box;
            if (!lists.TryGetValue(list, out box))
            {
                lists.Add(list, new StageBox { Stage = stage });
                registeredLists++;
            }
            else if (stage.IsShield())
            {
                // The box is a shared reference, so updating it changes what TryList returns
                // without re-adding the list.
                box.Stage = stage;
            }
            foreach (var data in list.m_effectPrefabs)
                if (data != null)
                    Visit(data.m_prefab, stage);
        }

        /// <summary>
        /// Records a prefab's stage and, the first time only, descends into its projectile and area
        /// components. Prefabs with a Character or Piece anywhere in them, inactive children
        /// included, are left out, so creatures and buildings spawned by weapons are never
        /// controlled.
        /// </summary>
        private void Visit(GameObject prefab, EffectStage stage)
        {
            if (!prefab || prefab.GetComponentInChildren<Character>(true) ||
                prefab.GetComponentInChildren<Piece>(true))
            {
                return;
            }

            var projectile = prefab.GetComponent<Projectile>();
            var aoe = prefab.GetComponent<Aoe>();
            // Shield stages are kept as given. Otherwise a prefab with an Aoe is forced to Impact,
            // even when it was reached as Flight.
            var visualStage = stage.IsShield() ? stage : aoe ? EffectStage.Impact : stage;
            // For ordinary names the first stage wins, but shield stages overwrite. This runs
            // before the visited check, so a later shield pass can still relabel a prefab that was
            // already walked.
            if (!effects.ContainsKey(prefab.name) || visualStage.IsShield())
                effects[prefab.name] = visualStage;
            if (!visited.Add(prefab))
                return;

            if (projectile || aoe)
            {
                // Re-visits are skipped above, so this entry keeps the stage from the first walk.
                projectiles[prefab.name] = aoe ? EffectStage.Impact : stage;
                if (projectile)
                    RegisterProjectile(projectile);
                if (aoe)
                    RegisterAoe(aoe);
            }
        }

        /// <summary>
        /// Mutable holder for the stage stored in the weak table.
        /// </summary>
        private sealed class StageBox { public EffectStage Stage; }
    }

    /// <summary>
    /// DefaultExecutionOrder(10000) makes Unity run this component's Update and LateUpdate after
    /// scripts with lower order values, so options are applied late in the frame.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [DefaultExecutionOrder(10000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Belbevel.EffectsControl";
        public const string PluginName = "EffectsControl";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the patches check it before doing anything.
        /// </summary>
        internal static Plugin Instance;
        internal readonly EffectCatalog Catalog = new EffectCatalog();
        /// <summary>
        /// Objects currently under control, each with its VisualState. An entry is disposed and
        /// removed once its object is destroyed, its apply fails, or it loses shield control.
        /// </summary>
        private readonly Dictionary<GameObject, VisualState> active =
            new Dictionary<GameObject, VisualState>();
        /// <summary>
        /// Newly observed objects waiting for the next LateUpdate to build their VisualState. It is
        /// a dictionary so that one object is queued only once.
        /// </summary>
        private readonly Dictionary<GameObject, EffectStage> pending =
            new Dictionary<GameObject, EffectStage>();
        /// <summary>
        /// Shield objects seen while their stage is not controllable. They are rechecked each
        /// LateUpdate and re-queued when control returns.
        /// </summary>
        private readonly Dictionary<GameObject, EffectStage> inactiveShields =
            new Dictionary<GameObject, EffectStage>();
        /// <summary>
        /// Network-created objects seen while a rebuild is pending, held until the catalog is
        /// fresh.
        /// </summary>
        private readonly HashSet<GameObject> pendingNetwork = new HashSet<GameObject>();
        /// <summary>
        /// Scratch list reused to collect keys for removal, since a dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private readonly List<GameObject> expired = new List<GameObject>();
        /// <summary>
        /// Holds one entry per EffectStage value, indexed by casting the stage to int.
        /// </summary>
        private readonly VisualOptions[] options = new VisualOptions[5];
        private Settings settings;
        private Harmony harmony;
        /// <summary>
        /// False on headless hosts, after failed patching and after OnDestroy; every entry point
        /// returns early in those cases.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Starts true so that the first Update builds the catalog.
        /// </summary>
        private bool rebuild = true;
        private bool shieldConflict;
        private bool optionsDirty = true;
        /// <summary>
        /// Bit 1 (Shield) and bit 2 (NorthernVengeance) mark shield kinds owned by another plugin.
        /// The mask is read each LateUpdate and extended by ReleaseShieldAppearance.
        /// </summary>
        private int externalShieldMask;
        /// <summary>
        /// Requested mask from the previous frame, used to detect shield kinds that have just been
        /// enabled.
        /// </summary>
        private int previousShieldMask;
        private bool rescanShields;
        /// <summary>
        /// The other plugin instance the handshake was made with. It and the reader below are reset
        /// when that plugin disappears or is replaced.
        /// </summary>
        private BaseUnityPlugin prioritySource;
        private Func<int> readExternalShieldMask;
        /// <summary>
        /// Counts errors; only the first five are logged.
        /// </summary>
        private int failures;

        private void Awake()
        {
            Instance = this;
            settings = new Settings(Config);
            // The callback reports whether a stage's shield bit is currently owned by another
            // plugin.
            Settings.BindOwnerNotices(Config,
                stage => (externalShieldMask & stage.ShieldBit()) != 0);
            // Any settings change marks the options for recomputation on the next LateUpdate.
            settings.Changed += () => { optionsDirty = true; };
            // With no graphics device there is nothing to render, so patches are never installed
            // and ready stays false.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Logger.LogInfo("Client visual mod: headless host skipped.");
                return;
            }

            harmony = new Harmony(PluginGuid);
            try
            {
                harmony.PatchAll(typeof(Plugin).Assembly);
                ready = true;
            }
            catch (Exception error)
            {
                // Removing partial patches avoids a half-patched game, and ready stays false so
                // all handlers stay inert.
                harmony.UnpatchSelf();
                Logger.LogError(
                    "EffectsControl patches failed; original visuals retained. " +
                    error);
                return;
            }

            Logger.LogInfo(PluginName + " " + PluginVersion +
                ": weapon and magic shield visual controls ready.");
        }

        /// <summary>
        /// Only sets a flag. The rebuild itself runs in the next Update, so the database patches
        /// never rebuild in the middle of a game call.
        /// </summary>
        internal void RequestCatalog()
        {
            rebuild = true;
        }

        /// <summary>
        /// Rebuilds the catalog from the item and status effect databases. It then re-registers the
        /// components of objects already under control, since Clear discarded their prefab entries.
        /// </summary>
        private void RebuildCatalog()
        {
            Catalog.Clear();
            if (ObjectDB.instance)
            {
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    if (!prefab)
                        continue;
                    var item = prefab.GetComponent<ItemDrop>();
                    if (item)
                        Catalog.RegisterItem(item.m_itemData);
                }
                foreach (var effect in ObjectDB.instance.m_StatusEffects)
                    Catalog.RegisterShieldStatus(effect);
            }

            foreach (var root in active.Keys)
            {
                if (!root)
                    continue;
                var projectile = root.GetComponent<Projectile>();
                if (projectile)
                    Catalog.RegisterProjectile(projectile);
                var aoe = root.GetComponent<Aoe>();
                if (aoe)
                    Catalog.RegisterAoe(aoe);
            }

            bool conflict = false;
            // Another loaded plugin matched by name or GUID suspends shield control. The warning
            // is logged only when the conflict first appears.
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                if (string.Equals(plugin.Metadata.Name, "SubtleShield",
                        StringComparison.OrdinalIgnoreCase) ||
                    plugin.Metadata.GUID.IndexOf("subtleshield",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    conflict = true;
                }
            }
            if (conflict && !shieldConflict)
            {
                Logger.LogWarning(
                    "SubtleShield is active. EffectsControl shield controls are " +
                    "suspended; disable SubtleShield and restart to use this mod's " +
                    "shield settings.");
            }
            shieldConflict = conflict;
            // Forces the next LateUpdate to search the scene for existing shields using the fresh
            // catalog.
            rescanShields = true;
            optionsDirty = true;
            // Set last, so if any earlier step throws inside Guard the flag stays set and the
            // rebuild is retried next frame.
            rebuild = false;
        }


        /// <summary>
        /// Rebuilds run here, before LateUpdate consumes the pending work in the same frame.
        /// </summary>
        private void Update()
        {
            if (!ready)
                return;
            if (rebuild)
                Guard(RebuildCatalog);

            // Shield states release their light writes in Update each frame, and LateUpdate
            // applies options again afterwards.
            foreach (var state in active.Values)
            {
                if (state.Stage.IsShield())
                    state.ReleaseLightWrites();
            }
        }

        /// <summary>
        /// The per-frame order is: refresh the external mask, flush deferred network objects,
        /// refresh options, promote pending objects, apply options to active ones, then recheck
        /// parked shields and search for newly enabled shield kinds.
        /// </summary>
        private void LateUpdate()
        {
            if (!ready)
                return;
            externalShieldMask = ReadExternalShieldMask();
            // Deferred network objects keep waiting while a rebuild is still pending, for instance
            // after a failed rebuild.
            if (!rebuild)
            {
                foreach (var root in pendingNetwork)
                    ObserveNetworkEffect(root);
                pendingNetwork.Clear();
            }
            RefreshOptions();
            foreach (var pair in pending)
            {
                // Objects destroyed before promotion, or already active, are dropped.
                if (!pair.Key || active.ContainsKey(pair.Key))
                    continue;
                // A shield whose stage cannot be controlled right now is parked instead of built.
                if (pair.Value.IsShield() && !CanControlShield(pair.Value))
                {
                    inactiveShields[pair.Key] = pair.Value;
                    continue;
                }
                Guard(() =>
                {
                    var state = new VisualState(pair.Key, pair.Value);
                    // A state that reports Empty is disposed at once rather than tracked.
                    if (state.Empty)
                        state.Dispose();
                    else
                        active.Add(pair.Key, state);
                });
            }
            pending.Clear();

            expired.Clear();
            foreach (var pair in active)
            {
                // Unity's overloaded bool test catches destroyed objects that are still held as
                // keys.
                if (!pair.Key)
                {
                    pair.Value.Dispose();
                    expired.Add(pair.Key);
                    continue;
                }
                if (pair.Value.Stage.IsShield() && !CanControlShield(pair.Value.Stage))
                {
                    pair.Value.Dispose();
                    inactiveShields[pair.Key] = pair.Value.Stage;
                    expired.Add(pair.Key);
                    continue;
                }
                // Options are looked up by stage. If one object fails, it is disposed and dropped
                // while the rest continue.
                try { pair.Value.Apply(options[(int)pair.Value.Stage]); }
                catch (Exception error)
                {
                    pair.Value.Dispose();
                    expired.Add(pair.Key);
                    Report(error);
                }
            }
            foreach (var root in expired)
                active.Remove(root);

            expired.Clear();
            foreach (var pair in inactiveShields)
            {
                if (!pair.Key)
                    expired.Add(pair.Key);
                else if (CanControlShield(pair.Value))
                {
                    // Re-queued shields are added to pending after it was cleared, so they are
                    // promoted next frame.
                    pending[pair.Key] = pair.Value;
                    expired.Add(pair.Key);
                }
            }
            foreach (var root in expired)
                inactiveShields.Remove(root);
            if (!rebuild)
            {
                // Worked example: with shields and vengeance both enabled, requested is 3; if
                // another plugin owns bit 1, requested becomes 2. If previous was 0, discover is 2
                // and only vengeance objects are searched. On the next frame previous is 2, so
                // nothing repeats unless a rebuild set rescanShields.
                int requested = RequestedShieldMask() & ~externalShieldMask;
                int discover = rescanShields ? requested : requested & ~previousShieldMask;
                rescanShields = false;
                previousShieldMask = requested;
                if (discover != 0)
                    Guard(() => DiscoverExistingShields(discover));
            }
        }

        /// <summary>
        /// Scans every loaded GameObject, including those outside scenes, and keeps only active
        /// ones in a loaded scene. Each is matched by prefab name and shield bit, then queued
        /// through Observe. It is called only when the mask gains bits or after a rebuild.
        /// </summary>
        private void DiscoverExistingShields(int mask)
        {
            foreach (var root in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (!root || !root.scene.IsValid() || !root.scene.isLoaded ||
                    !root.activeInHierarchy)
                {
                    continue;
                }
                if (Catalog.TryEffect(root, out EffectStage stage) &&
                    (stage.ShieldBit() & mask) != 0)
                {
                    Observe(root, stage);
                }
            }
        }

        /// <summary>
        /// Queues an object once: anything already active, pending or parked is ignored, as are
        /// objects holding a Character or Piece.
        /// </summary>
        internal void Observe(GameObject root, EffectStage stage)
        {
            if (!ready || !root || active.ContainsKey(root) || pending.ContainsKey(root) ||
                inactiveShields.ContainsKey(root))
            {
                return;
            }
            if (root.GetComponentInChildren<Character>(true) ||
                root.GetComponentInChildren<Piece>(true))
            {
                return;
            }
            pending.Add(root, stage);
        }

        /// <summary>
        /// True only when the stage's bit is requested by settings and not owned externally.
        /// Non-shield stages have bit 0, so they are never controllable here; callers check
        /// IsShield first.
        /// </summary>
        private bool CanControlShield(EffectStage stage)
        {
            return (RequestedShieldMask() & ~externalShieldMask & stage.ShieldBit()) != 0;
        }

        /// <summary>
        /// Returns zero while not ready, during a conflict or when disabled. Otherwise it sets bit
        /// 1 for Shield and bit 2 for NorthernVengeance, each per its setting.
        /// </summary>
        private int RequestedShieldMask()
        {
            return ready && !shieldConflict && settings.Enabled.Value
                ? (settings.Shields.Value ? EffectStage.Shield.ShieldBit() : 0) |
                  (settings.VengeanceEnabled.Value
                      ? EffectStage.NorthernVengeance.ShieldBit()
                      : 0)
                : 0;
        }

        /// <summary>
        /// Finds the other plugin by GUID. On first sight of an instance, it looks up a method by
        /// reflection and calls it with a priority, the release callback and RequestedShieldMask,
        /// keeping the reader it returns. Without that reader, it falls back to reading the other
        /// plugin's config entries.
        /// </summary>
        private int ReadExternalShieldMask()
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(
                    "Belbevel.ImprovedMagicShield", out info) || !info.Instance)
            {
                prioritySource = null;
                readExternalShieldMask = null;
                return 0;
            }
            if (!ReferenceEquals(prioritySource, info.Instance))
            {
                prioritySource = info.Instance;
                readExternalShieldMask = null;
                Guard(() =>
                {
                    MethodInfo method = prioritySource.GetType().GetMethod(
                        "ConnectShieldAppearancePriority",
                        new[] { typeof(int), typeof(Action<int>), typeof(Func<int>) });
                    if (method?.ReturnType == typeof(Func<int>))
                    {
                        readExternalShieldMask = (Func<int>)method.Invoke(prioritySource,
                            new object[] { 1, (Action<int>)ReleaseShieldAppearance,
                                (Func<int>)RequestedShieldMask });
                    }
                });
            }
            if (readExternalShieldMask != null)
            {
                // If the reader throws, Guard logs the error and mask stays 3, so both shield
                // kinds are left to the other plugin.
                int mask = 3;
                Guard(() =>
                {
                    mask = readExternalShieldMask() & 3;
                });
                return mask;
            }

            // In the fallback, no external ownership is reported while this plugin itself has
            // shields enabled or is in conflict.
            if (shieldConflict || settings.Enabled.Value && settings.Shields.Value)
                return 0;
            ConfigFile config = info.Instance.Config;
            ConfigEntry<bool> entry;
            if (!config.TryGetEntry("1 - General", "Enabled", out entry) || !entry.Value)
                return 0;
            // Missing entries count as disabled.
            bool Enabled(string section, string key)
            {
                ConfigEntry<bool> value;
                return config.TryGetEntry(section, key, out value) && value.Value;
            }
            return (Enabled("3 - Magic Shield", "Magic Shield Effect") ? 1 : 0) |
                   (Enabled("4 - Northern Vengeance", "Northern Vengeance Effect") ? 2 : 0);
        }

        /// <summary>
        /// Called by the other plugin to take over shield kinds. The bits are ORed in at once, and
        /// matching active states are disposed and parked. They return only when a later mask read
        /// drops those bits.
        /// </summary>
        private void ReleaseShieldAppearance(int mask)
        {
            if (!ready)
                return;
            externalShieldMask |= mask & 3;
            expired.Clear();
            foreach (var pair in active)
            {
                EffectStage stage = pair.Value.Stage;
                if ((stage.ShieldBit() & mask) == 0)
                    continue;
                pair.Value.Dispose();
                if (pair.Key)
                    inactiveShields[pair.Key] = stage;
                expired.Add(pair.Key);
            }
            foreach (var root in expired)
                active.Remove(root);
        }

        /// <summary>
        /// Options are recomputed only after a settings change or a rebuild. shieldConflict is
        /// passed so the settings can reflect suspended shields.
        /// </summary>
        private void RefreshOptions()
        {
            if (!optionsDirty)
                return;
            for (int index = 0; index < options.Length; index++)
                options[index] = settings.Get((EffectStage)index, shieldConflict);
            optionsDirty = false;
        }

        /// <summary>
        /// Called from Projectile and Aoe Awake. Only objects whose prefab name is already a
        /// catalog projectile are controlled, and their own spawned effects are registered first.
        /// </summary>
        internal void ObserveProjectile(GameObject root)
        {
            if (!ready || !root)
                return;

            EffectStage stage;
            if (!Catalog.TryProjectile(root, out stage))
                return;

            Guard(() =>
            {
                var projectile = root.GetComponent<Projectile>();
                if (projectile)
                    Catalog.RegisterProjectile(projectile);
                var aoe = root.GetComponent<Aoe>();
                if (aoe)
                    Catalog.RegisterAoe(aoe);
                Observe(root, stage);
            });
        }

        /// <summary>
        /// Works like ObserveProjectile but uses the general effect table, for objects created by
        /// the network scene. During a pending rebuild, the object is held in pendingNetwork
        /// instead.
        /// </summary>
        internal void ObserveNetworkEffect(GameObject root)
        {
            if (!ready || !root)
                return;
            if (rebuild)
            {
                pendingNetwork.Add(root);
                return;
            }

            EffectStage stage;
            if (!Catalog.TryEffect(root, out stage))
                return;

            Guard(() =>
            {
                var projectile = root.GetComponent<Projectile>();
                if (projectile)
                    Catalog.RegisterProjectile(projectile);
                var aoe = root.GetComponent<Aoe>();
                if (aoe)
                    Catalog.RegisterAoe(aoe);
                Observe(root, stage);
            });
        }

        /// <summary>
        /// Runs a step so that any exception is logged and swallowed, which keeps the game code
        /// that called a patch running.
        /// </summary>
        internal void Guard(Action action)
        {
            try { action(); }
            catch (Exception error) { Report(error); }
        }

        private void Report(Exception error)
        {
            if (failures++ < 5)
                Logger.LogError("Visual control failed; gameplay continues. " + error);
        }

        /// <summary>
        /// Unpatching first stops the patches from feeding in new objects while states are
        /// disposed.
        /// </summary>
        private void OnDestroy()
        {
            ready = false;
            if (harmony != null)
                harmony.UnpatchSelf();
            foreach (var state in active.Values)
                state.Dispose();
            active.Clear();
            pending.Clear();
            inactiveShields.Clear();
            pendingNetwork.Clear();
            Catalog.Clear();
            Instance = null;
        }
    }

    /// <summary>
    /// Database load, database copy and scene startup all schedule a catalog rebuild rather than
    /// rebuilding inline.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class DatabaseAwakePatch
    {
        private static void Postfix()
        {
            if (Plugin.Instance)
                Plugin.Instance.RequestCatalog();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class DatabaseCopyPatch
    {
        private static void Postfix()
        {
            if (Plugin.Instance)
                Plugin.Instance.RequestCatalog();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ScenePatch
    {
        private static void Postfix()
        {
            if (Plugin.Instance)
                Plugin.Instance.RequestCatalog();
        }
    }

    /// <summary>
    /// Runs as a prefix, before the attack starts, so its effect lists are already in the catalog
    /// when the game creates them during the attack.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class AttackPatch
    {
        private static void Prefix(Attack __instance, ItemDrop.ItemData weapon)
        {
            var plugin = Plugin.Instance;
            if (plugin && EffectCatalog.IsWeapon(weapon))
                plugin.Guard(() =>
                {
                    plugin.Catalog.RegisterItem(weapon);
                    plugin.Catalog.RegisterAttack(__instance);
                });
        }
    }

    /// <summary>
    /// Classifies every instance created from a registered list with that list's stage;
    /// unregistered lists are ignored.
    /// </summary>
    [HarmonyPatch(typeof(EffectList), "Create")]
    internal static class EffectsPatch
    {
        private static void Postfix(EffectList __instance, GameObject[] __result)
        {
            var plugin = Plugin.Instance;
            if (!plugin || __result == null)
                return;

            EffectStage stage;
            if (!plugin.Catalog.TryList(__instance, out stage))
                return;

            foreach (var instance in __result)
                plugin.Observe(instance, stage);
        }
    }

    /// <summary>
    /// Projectile and Aoe Awake go through ObserveProjectile, which ignores prefabs not in the
    /// projectile table.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Awake")]
    internal static class ProjectileAwakePatch
    {
        private static void Postfix(Projectile __instance)
        {
            if (Plugin.Instance)
                Plugin.Instance.ObserveProjectile(__instance.gameObject);
        }
    }

    [HarmonyPatch(typeof(Aoe), "Awake")]
    internal static class AoeAwakePatch
    {
        private static void Postfix(Aoe __instance)
        {
            if (Plugin.Instance)
                Plugin.Instance.ObserveProjectile(__instance.gameObject);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class NetworkEffectsPatch
    {
        private static void Postfix(GameObject __result)
        {
            if (Plugin.Instance && __result)
                Plugin.Instance.ObserveNetworkEffect(__result);
        }
    }

    /// <summary>
    /// Setup with a weapon or ammo marks the projectile as Flight even if its prefab was never
    /// catalogued. Observe keeps the first stage if the object was already queued from Awake.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class ProjectileSetupPatch
    {
        private static void Postfix(Projectile __instance,
            ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            var plugin = Plugin.Instance;
            if (plugin && (EffectCatalog.IsWeapon(item) || EffectCatalog.IsWeapon(ammo)))
                plugin.Guard(() =>
                {
                    plugin.Catalog.RegisterProjectile(__instance);
                    plugin.Observe(__instance.gameObject, EffectStage.Flight);
                });
        }
    }

    /// <summary>
    /// Area objects set up by a weapon are always impacts.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "Setup")]
    internal static class AoeSetupPatch
    {
        private static void Postfix(Aoe __instance,
            ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            var plugin = Plugin.Instance;
            if (plugin && (EffectCatalog.IsWeapon(item) || EffectCatalog.IsWeapon(ammo)))
                plugin.Guard(() =>
                {
                    plugin.Catalog.RegisterAoe(__instance);
                    plugin.Observe(__instance.gameObject, EffectStage.Impact);
                });
        }
    }

    /// <summary>
    /// Runs as a prefix so the shield lists are registered before Setup runs and possibly creates
    /// the start effects.
    /// </summary>
    [HarmonyPatch(typeof(SE_Shield), "Setup")]
    internal static class ShieldPatch
    {
        private static void Prefix(SE_Shield __instance)
        {
            var plugin = Plugin.Instance;
            if (plugin)
                plugin.Guard(() => plugin.Catalog.RegisterShield(__instance));
        }
    }

    /// <summary>
    /// Only reaction status effects pass through; RegisterShieldStatus then filters them by prefab
    /// name.
    /// </summary>
    [HarmonyPatch(typeof(StatusEffect), "Setup")]
    internal static class ShieldStatusPatch
    {
        private static void Prefix(StatusEffect __instance)
        {
            var plugin = Plugin.Instance;
            if (plugin && __instance is SE_React)
                plugin.Guard(() => plugin.Catalog.RegisterShieldStatus(__instance));
        }
    }

    /// <summary>
    /// Shield stages get distinct bits so they can be combined into masks; every other stage maps
    /// to 0.
    /// </summary>
    internal static class EffectStages
    {
        public static bool IsShield(this EffectStage stage)
        {
            return stage == EffectStage.Shield ||
                stage == EffectStage.NorthernVengeance;
        }

        public static int ShieldBit(this EffectStage stage)
        {
            return stage == EffectStage.Shield ? 1
                : stage == EffectStage.NorthernVengeance ? 2 : 0;
        }
    }
    /// <summary>
    /// Holds the per-stage settings applied to controlled objects. Original returns a fresh
    /// instance with these defaults: values of 1, ovality 0 and tint off with white colour.
    /// </summary>
    public sealed class VisualOptions
    {
        public float Light = 1f;
        public float Glow = 1f;
        public float Opacity = 1f;
        public float Size = 1f;
        public float ShieldOvality;
        public float Density = 1f;
        public bool TintEnabled;
        public Color Tint = Color.white;
        public static VisualOptions Original() { return new VisualOptions(); }
    }
}
