// Stand-in for the game's own classes: only the fields that the plug-in's catalogue reads and the
// methods that it patches, each doing the small part of the game's work that creates effects.
// Patched methods that the game calls directly are kept from inlining, so that patches take.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType
        {
            Consumable,
            OneHandedWeapon,
            Bow,
            TwoHandedWeapon,
            Ammo,
            AmmoNonEquipable,
            Attach_Atgeir,
            TwoHandedWeaponLeft
        }

        public class SharedData
        {
            public ItemType m_itemType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
        }
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create()
    {
        // Every prefab is copied as it is, unplaced and unparented; the game's own Create places
        // and parents its effects and passes over disabled entries.
        var instances = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
            if (effect.m_prefab)
                instances.Add(Object.Instantiate(effect.m_prefab));
        return instances.ToArray();
    }
}

public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Projectile,
        Area
    }

    public AttackType m_attackType;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;

    /// <summary>Starts the attack: its start effect, then its projectile, if it has one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Character character, ItemDrop.ItemData weapon)
    {
        // This stub always starts, returns true and fires any projectile at once; the game's own
        // Start can refuse an attack and fires projectiles later, when the attack triggers.
        m_startEffect.Create();
        if (m_attackProjectile)
        {
            var projectile = Object.Instantiate(m_attackProjectile).GetComponent<Projectile>();
            projectile?.Setup(character, weapon, null);
        }
        return true;
    }
}

public class Projectile : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public EffectList m_spawnOnHitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();

    private void Awake()
    {
    }

    /// <summary>
    /// Setup does nothing here; the game's own Setup readies the projectile, its owner and its
    /// flight.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
    }
}

public class Aoe : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_initiateEffect = new EffectList();
    public EffectList m_chainEffects = new EffectList();
    public GameObject m_chainObj;
    public GameObject m_spawnOnHitTerrain;

    private void Awake()
    {
    }

    /// <summary>
    /// Empty here, unlike the game's, which readies the area effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
    }
}

public class StatusEffect : ScriptableObject
{
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Setup(Character character)
    {
        m_startEffects.Create();
    }
}

public class SE_Shield : StatusEffect
{
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_breakEffects = new EffectList();

    public override void Setup(Character character)
    {
        base.Setup(character);
    }
}

public class SE_React : StatusEffect
{
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }
}

public class ZNetScene : MonoBehaviour
{
    private void Awake()
    {
    }

    /// <summary>Makes the local copy of an object that another peer created.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(GameObject prefab)
    {
        return Object.Instantiate(prefab);
    }
}
