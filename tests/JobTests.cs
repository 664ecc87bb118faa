/*
 * Runs the plug-in's jobs end to end on the Host test harness. Item, Prefab and Effects build the
 * game data, Start loads the plug-in, Set changes a config entry, and Engine.RunFrame advances one
 * frame so that pending settings get applied. LightOf reads an effect's light, which starts at 2
 * in these tests, so a Light setting of 0.5 yields 1 and an untouched effect stays at 2. Patching
 * and unpatching through Harmony lets tests inject one-off faults, and failNext is the static
 * switch they share for that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace EffectsControl.Tests
{
    /// <summary>The jobs of ../shared/JOBS.md, each run as the host runs it.</summary>
    public class JobTests : Host
    {
        /// <summary>
        /// Shared by FailOnce and the tests that arm it, and cleared by the first throw, so exactly
        /// one call fails.
        /// </summary>
        private static bool failNext;

        /// <summary>
        /// Counts the methods that carry at least one patch owned by the plug-in's GUID, so it can
        /// show that patches were applied or removed in full.
        /// </summary>
        private static int PluginPatches()
        {
            return Harmony.GetAllPatchedMethods()
                .Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid));
        }

        [Fact]
        public void Load_PatchesAndLogsReady_HeadlessDoesNothing()
        {
            Start();
            Assert.Contains("visual controls ready", Log.ToString());
            // A normal load leaves twelve patched methods.
            Assert.Equal(12, PluginPatches());
            Object.Destroy(Plugin.gameObject);

            // With a Null graphics device the plug-in treats the host as headless, so it patches
            // nothing and settings leave lights at their original 2.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            var staff = Item("Staff");
            Start();
            Set("2 - Launch", "Light", 0.5f);
            var launch = Launch(staff);
            Engine.RunFrame();
            Assert.Contains("headless host skipped", Log.ToString());
            Assert.Equal(0, PluginPatches());
            Assert.Equal(2f, LightOf(launch));
        }

        /// <summary>A fault of the engine or of Harmony, once, when failNext is set.</summary>
        private static void FailOnce()
        {
            if (failNext)
            {
                failNext = false;
                throw new InvalidOperationException("refused");
            }
        }

        /// <summary>
        /// A transpiler that runs FailOnce, so the next patch of the same method throws while
        /// Harmony rebuilds it.
        /// </summary>
        private static IEnumerable<CodeInstruction> RefuseOnce(IEnumerable<CodeInstruction> code)
        {
            FailOnce();
            return code;
        }

        [Fact]
        public void Load_FailedPatchRemovesThoseApplied()
        {
            // Re-patching a method runs every transpiler on it, so this one makes the plug-in's
            // patch of CreateObject fail after the patches before it were applied.
            var blocker = new Harmony("tests.blocker");
            blocker.Patch(AccessTools.Method(typeof(ZNetScene), "CreateObject"),
                transpiler: new HarmonyMethod(typeof(JobTests), nameof(RefuseOnce)));
            // Armed before Start, so the failure lands inside the plug-in's own patching.
            failNext = true;
            var staff = Item("Staff");
            Start();
            // The blocker is removed before asserting, so it cannot affect later patching; zero
            // plug-in patches then shows the ones applied before the failure were rolled back.
            blocker.UnpatchAll(blocker.Id);
            Assert.Contains("patches failed; original visuals retained", Log.ToString());
            Assert.DoesNotContain("visual controls ready", Log.ToString());
            Assert.Equal(0, PluginPatches());
            Set("2 - Launch", "Light", 0.5f);
            var launch = Launch(staff);
            Engine.RunFrame();
            Assert.Equal(2f, LightOf(launch));
        }

        [Fact]
        public void Catalogue_WeaponsOnly_RebuiltOnCopyAndSceneAwake()
        {
            var staff = Item("Staff");
            // A consumable is not catalogued, so its effect keeps light 2 while the staff's launch
            // drops to 1.
            var honey = Item("Honey", ItemDrop.ItemData.ItemType.Consumable);
            Start();
            Set("2 - Launch", "Light", 0.5f);
            var launch = Launch(staff);
            var eaten = Launch(honey);
            Engine.RunFrame();
            Assert.Equal(1f, LightOf(launch));
            Assert.Equal(2f, LightOf(eaten));

            // Each rebuild catalogues a weapon added since, and keeps what is tracked controlled.
            var bow = Item("Bow", ItemDrop.ItemData.ItemType.Bow);
            // CopyOtherDB and a new ZNetScene each start a rebuild; the 0.25 multiplier then gives
            // 2 × 0.25 = 0.5 on the earlier launch and on the bow and axe added later.
            Database.CopyOtherDB(Database);
            Engine.RunFrame();
            var axe = Item("Axe");
            new GameObject("Scene").AddComponent<ZNetScene>();
            Engine.RunFrame();
            Set("2 - Launch", "Light", 0.25f);
            var shot = Launch(bow);
            var swing = Launch(axe);
            Engine.RunFrame();
            Assert.Equal(new[] { 0.5f, 0.5f, 0.5f },
                new[] { LightOf(launch), LightOf(shot), LightOf(swing) });
        }

        [Fact]
        public void WeaponEffects_EachFollowsItsStage()
        {
            var staff = Item("Staff");
            var projectile = Prefab("Fireball").AddComponent<Projectile>();
            projectile.m_hitEffects = Effects(Prefab("Fireball_hit"));
            staff.m_shared.m_attack.m_attackProjectile = projectile.gameObject;
            Start();
            Set("2 - Launch", "Light", 0.5f);
            Set("3 - Flight", "Light", 0.25f);
            Set("4 - Impact", "Glow", 0.5f);
            Set("4 - Impact", "Opacity", 0.5f);
            Set("4 - Impact", "Size", 2f);
            Set("4 - Impact", "Density", 0.5f);
            Set("4 - Impact", "Tint Enabled", true);
            Set("4 - Impact", "Tint", new Color(1f, 0.5f, 0f));
            // Starting the attack spawns the launch effect and the Fireball projectile, and the
            // hit comes from that live projectile's own hit list.
            staff.m_shared.m_attack.Start(null, staff);
            var hit = Live("Fireball(Clone)").GetComponent<Projectile>().m_hitEffects.Create()[0];
            Engine.RunFrame();
            Engine.RunFrame();

            // Launch gives 2 × 0.5 = 1 and Flight gives 2 × 0.25 = 0.5; Impact changes no light,
            // so the hit stays at 2 but takes the tint.
            Assert.Equal(1f, LightOf(Live("Staff_launch(Clone)")));
            Assert.Equal(0.5f, LightOf(Live("Fireball(Clone)")));
            Assert.Equal(2f, LightOf(hit));
            Assert.Equal(new Color(1f, 0.5f, 0f), hit.GetComponent<Light>().color);
            var material = hit.GetComponent<Renderer>().materials[0];
            // Opacity 0.5 becomes the material's alpha, Glow 0.5 scales the tint to give the
            // emission (0.5, 0.25, 0), and Size 2 scales both transform and particle size.
            Assert.Equal(new Color(1f, 0.5f, 0f, 0.5f), material.color);
            Assert.Equal(new Color(0.5f, 0.25f, 0f), material.GetColor("_EmissionColor"));
            Assert.Equal(new Vector3(2f, 2f, 2f), hit.transform.localScale);
            var particles = hit.GetComponent<ParticleSystem>();
            Assert.Equal(2f, particles.main.startSizeMultiplier);
            Assert.Equal(5f, particles.emission.rateOverTimeMultiplier);
        }

        [Fact]
        public void NetworkEffects_Controlled_AlsoWhenMadeDuringARebuild()
        {
            var staff = Item("Staff");
            var prefab = staff.m_shared.m_attack.m_startEffect.m_effectPrefabs[0].m_prefab;
            Start();
            Set("2 - Launch", "Light", 0.5f);
            var scene = Database.gameObject.GetComponent<ZNetScene>();
            // Objects made through ZNetScene.CreateObject are controlled too, including one
            // created after CopyOtherDB but before the rebuild's frame.
            var remote = scene.CreateObject(prefab);
            Database.CopyOtherDB(Database);
            var duringRebuild = scene.CreateObject(prefab);
            Engine.RunFrame();
            Assert.Equal(1f, LightOf(remote));
            Assert.Equal(1f, LightOf(duringRebuild));
        }

        /// <summary>
        /// A shield status effect with one start-effect prefab, shared by the shield tests.
        /// </summary>
        private SE_Shield Shield()
        {
            return new SE_Shield
            {
                name = "Staff_shield",
                m_startEffects = Effects(Prefab("Shield"))
            };
        }

        private SE_React Vengeance()
        {
            return new SE_React
            {
                name = "Staff_FrostOrbs",
                m_startEffects = Effects(Prefab("Orbs"))
            };
        }

        [Fact]
        public void Shields_FollowTheirStages_AndResumeWhenTurnedBackOn()
        {
            // Raised before the plug-in loads, the shield is found in the scene after the rebuild.
            var shield = Shield();
            // Raised before the plug-in loads, so no patch sees it being made.
            Database.m_StatusEffects.Add(shield);
            shield.Setup(null);
            var vengeance = Vengeance();
            Start();
            Set("5 - Magic Shield", "Light", 0.5f);
            Set("5 - Magic Shield", "Ovality", 1f);
            Set("6 - Northern Vengeance", "Light", 0.25f);
            vengeance.Setup(null);
            Engine.RunFrame();
            var bubble = Live("Shield(Clone)");
            Assert.Equal(1f, LightOf(bubble));
            // Ovality 1 doubles the height, so scale (1, 1, 1) becomes (1, 2, 1).
            Assert.Equal(new Vector3(1f, 2f, 1f), bubble.transform.localScale);
            Assert.Equal(0.5f, LightOf(Live("Orbs(Clone)")));

            // Turning the stage off restores light 2, and turning it back on needs two frames
            // before control resumes.
            Set("5 - Magic Shield", "Magic Shield Effect", false);
            Engine.RunFrame();
            Assert.Equal(2f, LightOf(bubble));
            Set("5 - Magic Shield", "Magic Shield Effect", true);
            Engine.RunFrame();
            Engine.RunFrame();
            Assert.Equal(1f, LightOf(bubble));
        }

        [Fact]
        public void Shields_KeepTheGamesLightChangeUnderTheMultiplier()
        {
            var shield = Shield();
            Start();
            Set("5 - Magic Shield", "Light", 0.5f);
            shield.Setup(null);
            Engine.RunFrame();
            var light = Live("Shield(Clone)").GetComponent<Light>();
            // The game raises the light to 4 after control; the next frame applies 4 × 0.5 = 2,
            // and a further frame does not compound it to 1.
            light.intensity = 4f;
            Engine.RunFrame();
            Assert.Equal(2f, light.intensity);
            Engine.RunFrame();
            Assert.Equal(2f, light.intensity);
        }

        [Fact]
        public void Settings_ApplyNextFrame_EnabledOffRestores()
        {
            var staff = Item("Staff");
            Start();
            var launch = Launch(staff);
            Engine.RunFrame();
            // Set alone changes nothing, so the new value shows only after the next frame, and
            // turning Enabled off restores the original light.
            Set("2 - Launch", "Light", 0.5f);
            Assert.Equal(2f, LightOf(launch));
            Engine.RunFrame();
            Assert.Equal(1f, LightOf(launch));
            Set("1 - General", "Enabled", false);
            Engine.RunFrame();
            Assert.Equal(2f, LightOf(launch));
        }

        [Fact]
        public void SubtleShield_WarnsOnce_ShieldsLeftToTheGame()
        {
            // With SubtleShield present, the warning is logged once even after a rebuild; launches
            // stay controlled, while the shield keeps its original light 2.
            new GameObject("SubtleShield").AddComponent<SubtleShield>();
            var staff = Item("Staff");
            var shield = Shield();
            Start();
            Set("2 - Launch", "Light", 0.5f);
            Set("5 - Magic Shield", "Light", 0.5f);
            var launch = Launch(staff);
            shield.Setup(null);
            Database.CopyOtherDB(Database);
            Engine.RunFrame();
            Assert.Equal(1, Count("SubtleShield is active"));
            Assert.Equal(1f, LightOf(launch));
            Assert.Equal(2f, LightOf(Live("Shield(Clone)")));
        }

        /// <summary>
        /// Reads the stage's Owner entry, checks through reflection that it is read-only, runs its
        /// custom drawer and returns only the log text written while drawing.
        /// </summary>
        private string DrawOwner(string section)
        {
            ConfigEntry<string> entry;
            Plugin.Config.TryGetEntry(section, "Owner", out entry);
            // The configuration manager reads these attributes by name.
            var attributes = entry.Description.Tags
                .Single(tag => tag.GetType().Name == "ConfigurationManagerAttributes");
            var type = attributes.GetType();
            Assert.Equal(true, type.GetField("ReadOnly").GetValue(attributes));
            var drawer = (Action<ConfigEntryBase>)type.GetField("CustomDrawer")
                .GetValue(attributes);
            var start = Log.ToString().Length;
            drawer(entry);
            return Log.ToString().Substring(start);
        }

        [Fact]
        public void ImprovedMagicShield_TakesAStageAtOnce_AndGivesItBack()
        {
            var addOn = new GameObject("ImprovedMagicShield").AddComponent<ImprovedMagicShield>();
            addOn.MagicShield.Value = false;
            addOn.NorthernVengeance.Value = false;
            var shield = Shield();
            Start();
            Set("5 - Magic Shield", "Light", 0.5f);
            shield.Setup(null);
            Engine.RunFrame();
            var bubble = Live("Shield(Clone)");
            Assert.Equal(1f, LightOf(bubble));

            // Switching the add-on's MagicShield on restores the bubble at once, with no frame,
            // and the Owner rows report who holds each stage.
            addOn.MagicShield.Value = true;
            Assert.Equal(2f, LightOf(bubble));
            Assert.Contains("Held by ImprovedMagicShield", DrawOwner("5 - Magic Shield"));
            Assert.Contains("Held by EffectsControl", DrawOwner("6 - Northern Vengeance"));
            Engine.RunFrame();
            Assert.Equal(2f, LightOf(bubble));

            // Once the add-on lets go, two frames pass before control resumes.
            addOn.MagicShield.Value = false;
            Engine.RunFrame();
            Engine.RunFrame();
            Assert.Equal(1f, LightOf(bubble));
        }

        [Fact]
        public void OlderImprovedMagicShield_ConfigDecidesOnlyWhileShieldSettingIsOff()
        {
            new GameObject("ImprovedMagicShield").AddComponent<OlderImprovedMagicShield>();
            var vengeance = Vengeance();
            Start();
            Set("6 - Northern Vengeance", "Light", 0.5f);
            vengeance.Setup(null);
            Engine.RunFrame();
            var orbs = Live("Orbs(Clone)");
            Assert.Equal(1f, LightOf(orbs));
            // With this older add-on present, turning the plug-in's shield setting off also hands
            // Northern Vengeance back, restoring light 2.
            Set("5 - Magic Shield", "Magic Shield Effect", false);
            Engine.RunFrame();
            Assert.Equal(2f, LightOf(orbs));
        }

        [Fact]
        public void Faults_GameGoesOn_OnlyFiveLogged()
        {
            // A null status-effect list makes every frame fail, and six failing frames must still
            // log only five times.
            Database.m_StatusEffects = null;
            Start();
            for (int frame = 0; frame < 6; frame++)
                Engine.RunFrame();
            Assert.Equal(5, Count("Visual control failed"));
        }

        [Fact]
        public void Faults_StateWhoseApplyThrowsIsRestoredAndDropped()
        {
            var staff = Item("Staff");
            Start();
            var launch = Launch(staff);
            Engine.RunFrame();
            Set("2 - Launch", "Light", 0.5f);
            var breaker = new Harmony("tests.breaker");
            // SetColor throws once during the apply, and the finally block removes the patch even
            // if the frame throws.
            breaker.Patch(AccessTools.Method(typeof(Material), "SetColor"),
                prefix: new HarmonyMethod(typeof(JobTests), nameof(FailOnce)));
            failNext = true;
            try
            {
                Engine.RunFrame();
            }
            finally
            {
                breaker.UnpatchAll(breaker.Id);
            }
            // The failed state is restored to 2 and dropped, so a later setting of 0.25 no longer
            // reaches it.
            Assert.Equal(2f, LightOf(launch));
            Assert.Equal(1, Count("Visual control failed"));
            Set("2 - Launch", "Light", 0.25f);
            Engine.RunFrame();
            Assert.Equal(2f, LightOf(launch));
        }

        [Fact]
        public void Unload_RestoresEveryEffect_LaterCallsDoNothing()
        {
            var staff = Item("Staff");
            Start();
            Set("2 - Launch", "Light", 0.5f);
            var launch = Launch(staff);
            Engine.RunFrame();
            Assert.Equal(1f, LightOf(launch));
            // Destroying the plug-in's object restores light at once and removes all patches, so
            // later launches stay at 2.
            Object.Destroy(Plugin.gameObject);
            Assert.Equal(2f, LightOf(launch));
            Assert.Equal(0, PluginPatches());
            var later = Launch(staff);
            Engine.RunFrame();
            Assert.Equal(2f, LightOf(later));
        }
    }
}
