/*
 * Builds the game side of a test and tears it down again. The constructor sends console output to
 * Log and leaves the prefab holder and the game, with its ObjectDB and ZNetScene, inactive. Tests
 * then add items to Database through Item before calling Start, which adds the plug-in, activates
 * the game and runs one frame. The remaining helpers create effects, edit the plug-in's config and
 * read back lights, objects and log text. Dispose destroys every object and restores the shared
 * state so the next test starts clean.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

// Harmony's patches and Plugin.Instance are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EffectsControl.Tests
{
    /// <summary>
    /// The host's part of a job: the game's prefabs and database, the plug-in added as the
    /// chainloader adds it, frames, config edits and the console that the log writes to.
    /// </summary>
    public abstract class Host : IDisposable
    {
        protected readonly StringWriter Log = new StringWriter();
        protected readonly ObjectDB Database;
        protected Plugin Plugin;
        /// <summary>
        /// Field initializers run before the constructor's SetOut, so this keeps the real console
        /// for Dispose to put back.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly GameObject prefabs = new GameObject("Prefabs");
        private readonly GameObject game = new GameObject("Game");

        protected Host()
        {
            Console.SetOut(Log);
            // Prefabs, and the game until it starts, are kept inactive, out of the live scene.
            prefabs.SetActive(false);
            game.SetActive(false);
            Database = game.AddComponent<ObjectDB>();
            game.AddComponent<ZNetScene>();
        }

        protected void Start()
        {
            // The plug-in is added before the game is activated, matching the order the
            // chainloader and game follow in the example host.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            game.SetActive(true);
            Engine.RunFrame();
        }

        protected GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.parent = prefabs.transform;
            prefab.AddComponent<Light>().intensity = 2f;
            var material = new Material();
            material.SetColor("_EmissionColor", new Color(1f, 1f, 1f));
            prefab.AddComponent<Renderer>().materials = new[] { material };
            prefab.AddComponent<ParticleSystem>();
            return prefab;
        }

        protected static EffectList Effects(GameObject prefab)
        {
            var data = new EffectList.EffectData { m_prefab = prefab };
            return new EffectList { m_effectPrefabs = new[] { data } };
        }

        /// <summary>An item in the database whose attack starts with "name_launch".</summary>
        protected ItemDrop.ItemData Item(string name,
            ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.OneHandedWeapon)
        {
            var item = Prefab(name);
            var data = item.AddComponent<ItemDrop>().m_itemData;
            data.m_shared.m_itemType = type;
            data.m_shared.m_attack.m_startEffect = Effects(Prefab(name + "_launch"));
            Database.m_items.Add(item);
            return data;
        }

        protected static GameObject Launch(ItemDrop.ItemData item)
        {
            return item.m_shared.m_attack.m_startEffect.Create()[0];
        }

        protected void Set<T>(string section, string key, T value)
        {
            ConfigEntry<T> entry;
            // Fails the test when no entry of type T is bound under that section and key, rather
            // than setting nothing.
            Assert.True(Plugin.Config.TryGetEntry(section, key, out entry));
            entry.Value = value;
        }

        protected static GameObject Live(string name)
        {
            // Single throws unless exactly one object, active or not, has that name.
            return Resources.FindObjectsOfTypeAll<GameObject>().Single(item => item.name == name);
        }

        protected static float LightOf(GameObject effect)
        {
            return effect.GetComponent<Light>().intensity;
        }

        protected int Count(string text)
        {
            // Counts non-overlapping occurrences: a log of "a x b x" split on "x" gives three
            // parts, so the count is 2.
            return Log.ToString().Split(text).Length - 1;
        }

        public void Dispose()
        {
            foreach (var item in Resources.FindObjectsOfTypeAll<Object>())
                Object.Destroy(item);
            Chainloader.PluginInfos.Clear();
            // Undoes a test that switched to the Null device to run headless.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            Console.SetOut(console);
        }
    }
}
