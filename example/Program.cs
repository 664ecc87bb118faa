// The host's part and no more: the chainloader adds the plug-in, the game fills its database,
// wakes, attacks and raises a shield, the engine runs frames and the player changes one setting.
// Run with -nographics to start as a headless host.
using System;
using System.Linq;
using BepInEx.Configuration;
using EffectsControl;
using UnityEngine;
using UnityEngine.Rendering;

if (args.Contains("-nographics"))
    SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;

// The game keeps its prefabs under an inactive holder, out of the scene's live objects.
var prefabs = new GameObject("Prefabs");
prefabs.SetActive(false);

GameObject Prefab(string name, float intensity)
{
    var prefab = new GameObject(name);
    prefab.transform.parent = prefabs.transform;
    prefab.AddComponent<Light>().intensity = intensity;
    prefab.AddComponent<Renderer>().materials = new[] { new Material() };
    return prefab;
}

EffectList Effects(GameObject prefab)
{
    var data = new EffectList.EffectData { m_prefab = prefab };
    return new EffectList { m_effectPrefabs = new[] { data } };
}

var projectilePrefab = Prefab("staff_fireball_projectile", 1.5f);
var projectile = projectilePrefab.AddComponent<Projectile>();
projectile.m_hitEffects = Effects(Prefab("vfx_fireball_hit", 3f));
var staff = new GameObject("StaffFireball");
staff.transform.parent = prefabs.transform;
var weapon = staff.AddComponent<ItemDrop>().m_itemData;
weapon.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
weapon.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
weapon.m_shared.m_attack.m_startEffect = Effects(Prefab("vfx_fireball_launch", 2f));
weapon.m_shared.m_attack.m_attackProjectile = projectilePrefab;
var shield = new SE_Shield { name = "Staff_shield" };
shield.m_startEffects = Effects(Prefab("vfx_StaffShield", 4f));

// As the chainloader: the plug-in on a GameObject of its own.
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// As the game: the database is filled before it wakes, then the network scene wakes with it.
var game = new GameObject("_GameMain");
game.SetActive(false);
var database = game.AddComponent<ObjectDB>();
database.m_items.Add(staff);
database.m_StatusEffects.Add(shield);
game.AddComponent<ZNetScene>();
game.SetActive(true);
Engine.RunFrame();

weapon.m_shared.m_attack.Start(null, weapon);
var flying = Resources.FindObjectsOfTypeAll<Projectile>()
    .First(item => item.gameObject.activeInHierarchy);
flying.m_hitEffects.Create();
shield.Setup(null);
Engine.RunFrame();
Print("Effects before the change:");

plugin.Config.TryGetEntry("2 - Launch", "Light", out ConfigEntry<float> light);
Console.WriteLine("The player sets 2 - Launch / Light to 0.25.");
light.Value = 0.25f;
Engine.RunFrame();
Print("Effects after the change:");

void Print(string title)
{
    Console.WriteLine(title);
    var lights = Resources.FindObjectsOfTypeAll<Light>();
    foreach (var effect in lights.Where(item => item.gameObject.activeInHierarchy))
    {
        Console.WriteLine("  {0,-32} light {1:F2}  scale {2}  colour {3}", effect.gameObject.name,
            effect.intensity, effect.transform.localScale,
            effect.gameObject.GetComponent<Renderer>().materials[0].color);
    }
}
