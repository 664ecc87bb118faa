/*
 * Checks how EffectCatalog sorts effect lists and their prefabs into stages as attacks and shields
 * are registered. TryList looks an effect up by its list, and TryEffect looks one up by the name
 * of a live object. Each test registers on a fresh catalog and then asserts the stage found, or no
 * stage at all.
 */
using UnityEngine;
using Xunit;

namespace EffectsControl.Tests
{
    /// <summary>The rules by which EffectCatalog files lists and prefabs under a stage.</summary>
    public class CatalogTests : Host
    {
        private readonly EffectCatalog catalog = new EffectCatalog();

        /// <summary>
        /// Builds a throwaway object named like a live instance, and returns null when the catalog
        /// files no stage under that name.
        /// </summary>
        private EffectStage? EffectOf(string instanceName)
        {
            EffectStage stage;
            var found = catalog.TryEffect(new GameObject(instanceName), out stage);
            return found ? stage : (EffectStage?)null;
        }

        [Fact]
        public void FirstStageWins_UnlessShield()
        {
            var list = Effects(Prefab("Spark"));
            // The same list serves as both start and hit effect, so its first registration, as
            // Launch, must not be replaced by the later hit stage.
            var attack = new Attack { m_startEffect = list, m_hitEffect = list };
            catalog.RegisterAttack(attack);
            EffectStage stage;
            Assert.True(catalog.TryList(list, out stage));
            Assert.Equal(EffectStage.Launch, stage);
            Assert.Equal(EffectStage.Launch, EffectOf("Spark(Clone)"));

            // A shield claim outranks the earlier Launch, even when the attack is registered again
            // afterwards.
            catalog.RegisterShield(new SE_Shield { m_breakEffects = list });
            catalog.RegisterAttack(attack);
            catalog.TryList(list, out stage);
            Assert.Equal(EffectStage.Shield, stage);
            Assert.Equal(EffectStage.Shield, EffectOf("Spark(Clone)"));
        }

        [Fact]
        public void OneCloneSuffixStripped_CharactersAndPiecesNeverEffects()
        {
            var creature = Prefab("Summon");
            var body = new GameObject("Body");
            body.SetActive(false);
            body.transform.parent = creature.transform;
            body.AddComponent<Character>();
            var ward = Prefab("Ward");
            ward.AddComponent<Piece>();
            catalog.RegisterAttack(new Attack
            {
                m_startEffect = Effects(Prefab("Spark")),
                m_spawnOnHit = creature,
                m_spawnOnTrigger = ward
            });
            // Only one "(Clone)" is removed from a name, and a prefab holding a Character, even on
            // an inactive child, or a Piece is never filed as an effect.
            Assert.Equal(EffectStage.Launch, EffectOf("Spark"));
            Assert.Null(EffectOf("Spark(Clone)(Clone)"));
            Assert.Null(EffectOf("Summon(Clone)"));
            Assert.Null(EffectOf("Ward(Clone)"));
        }

        [Fact]
        public void TriggerEffect_IsImpactOnlyForAreaAttacks()
        {
            var area = Effects(Prefab("Quake"));
            var swing = Effects(Prefab("Whoosh"));
            // The trigger effect is filed as Impact for an Area attack and as Launch for any other
            // attack type.
            catalog.RegisterAttack(new Attack
                { m_attackType = Attack.AttackType.Area, m_triggerEffect = area });
            catalog.RegisterAttack(new Attack
                { m_attackType = Attack.AttackType.Horizontal, m_triggerEffect = swing });
            Assert.Equal(EffectStage.Impact, EffectOf("Quake(Clone)"));
            Assert.Equal(EffectStage.Launch, EffectOf("Whoosh(Clone)"));
        }
    }
}
