/*
 * Binds this mod's configuration: a general switch, a numbered section per effect stage holding
 * multipliers and a tint that start at the original look, and two switches in the shield sections.
 * It then turns the live values into the VisualOptions a stage should use. The constructor binds
 * everything and relays any change in the file through Changed; callers then ask Get for a stage
 * whenever they need current values. BindOwnerNotices is static and runs apart from any instance,
 * adding read-only entries to the two shield sections whose label comes from a callback at every
 * draw.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace EffectsControl
{
    public sealed class Settings
    {
        /// <summary>
        /// Section titles in EffectStage order. Sections are numbered after "1 - General", as the
        /// other add-on numbers its own.
        /// </summary>
        private static readonly string[] Titles =
            { "Launch", "Flight", "Impact", "Magic Shield", "Northern Vengeance" };

        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<bool> Shields;
        public readonly ConfigEntry<bool> VengeanceEnabled;
        /// <summary>
        /// One StageEntries per title, indexed by the stage's integer value, so the constructor's
        /// loop and Get both need EffectStage values to run from 0 to Titles.Length - 1 in Titles
        /// order.
        /// </summary>
        private readonly StageEntries[] stages = new StageEntries[Titles.Length];

        /// <summary>
        /// Raised with no arguments for a change to any entry in the file, so a listener has to
        /// read back what it needs through Get.
        /// </summary>
        public event Action Changed;

        public Settings(ConfigFile config)
        {
            Enabled = Bind(config, "1 - General", "Enabled", true,
                "Turns every visual control of this mod on or off.");
            // The defaults are the original look, so nothing changes until the player asks.
            var original = VisualOptions.Original();
            for (int index = 0; index < stages.Length; index++)
                stages[index] = new StageEntries(config, (EffectStage)index, original);
            Shields = Bind(config, Section(EffectStage.Shield), "Magic Shield Effect", true,
                "Lets this mod control the magic shield.");
            VengeanceEnabled = Bind(config, Section(EffectStage.NorthernVengeance),
                "Northern Vengeance Effect", true, "Lets this mod control Northern Vengeance.");
            config.SettingChanged += (sender, args) => Changed?.Invoke();
        }

        public VisualOptions Get(EffectStage stage, bool shieldConflict)
        {
            // && binds tighter than ||, so this reads: mod off, or a shield stage while
            // shieldConflict is set; either way the stage's entries are ignored.
            if (!Enabled.Value || stage.IsShield() && shieldConflict)
                return VisualOptions.Original();
            var entries = stages[(int)stage];
            // A fresh object is built from the entries' current values on every call. Ovality
            // exists only for the Shield stage, so every other stage gets 0, and since VisualState
            // multiplies height by 1 + ShieldOvality, its height stays as it was.
            return new VisualOptions
            {
                Light = entries.Light.Value,
                Glow = entries.Glow.Value,
                Opacity = entries.Opacity.Value,
                Size = entries.Size.Value,
                ShieldOvality = entries.Ovality != null ? entries.Ovality.Value : 0f,
                Density = entries.Density.Value,
                TintEnabled = entries.TintEnabled.Value,
                Tint = entries.Tint.Value
            };
        }

        /// <summary>
        /// Binds, for each shield stage, a read-only entry that the configuration manager draws as
        /// a line saying who holds the stage at that moment.
        /// </summary>
        public static void BindOwnerNotices(ConfigFile config,
            Func<EffectStage, bool> heldElsewhere)
        {
            foreach (var stage in new[] { EffectStage.Shield, EffectStage.NorthernVengeance })
            {
                // Each loop pass has its own stage variable, so each drawer's closure asks
                // heldElsewhere about its own stage, and because the callback runs at every draw,
                // the label follows ownership as it changes.
                var attributes = new ConfigurationManagerAttributes
                {
                    ReadOnly = true,
                    CustomDrawer = entry => GUILayout.Label(heldElsewhere(stage)
                        ? "Held by ImprovedMagicShield: these settings wait until it lets go."
                        : "Held by EffectsControl: these settings apply.")
                };
                // The empty string value carries nothing; only the drawer's label matters. The key
                // sits in the same numbered section as that stage's own settings.
                config.Bind(Section(stage), "Owner", "",
                    new ConfigDescription("Which mod controls this effect now.", null, attributes));
            }
        }

        private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key,
            T value, string description)
        {
            return config.Bind(section, key, value, new ConfigDescription(description));
        }

        private static string Section(EffectStage stage)
        {
            // The integer addition happens before the strings are joined, so stage value 0 gives
            // "2 - Launch" and value 3 gives "5 - Magic Shield"; number 1 is left to the General
            // section.
            return (int)stage + 2 + " - " + Titles[(int)stage];
        }

        private sealed class StageEntries
        {
            public readonly ConfigEntry<float> Light;
            public readonly ConfigEntry<float> Glow;
            public readonly ConfigEntry<float> Opacity;
            public readonly ConfigEntry<float> Size;
            public readonly ConfigEntry<float> Density;
            public readonly ConfigEntry<float> Ovality;
            public readonly ConfigEntry<bool> TintEnabled;
            public readonly ConfigEntry<Color> Tint;

            public StageEntries(ConfigFile config, EffectStage stage, VisualOptions original)
            {
                var section = Section(stage);
                Light = Bind(config, section, "Light", original.Light,
                    "Multiplies the intensity of lights.");
                Glow = Bind(config, section, "Glow", original.Glow,
                    "Multiplies the emission colour of materials.");
                Opacity = Bind(config, section, "Opacity", original.Opacity,
                    "Multiplies the alpha of materials.");
                Size = Bind(config, section, "Size", original.Size,
                    "Multiplies the scale and particle size.");
                Density = Bind(config, section, "Density", original.Density,
                    "Multiplies the particle emission rate.");
                TintEnabled = Bind(config, section, "Tint Enabled", original.TintEnabled,
                    "Multiplies colours by Tint.");
                Tint = Bind(config, section, "Tint", original.Tint,
                    "The colour that Tint Enabled multiplies by.");
                // Only the Shield stage binds Ovality; for the others the field stays null, which
                // Get checks for.
                if (stage == EffectStage.Shield)
                {
                    Ovality = Bind(config, section, "Ovality", original.ShieldOvality,
                        "Stretches the shield's height by 1 + Ovality.");
                }
            }
        }
    }

    /// <summary>
    /// BepInEx's configuration manager finds this class by its name among a description's tags.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? ReadOnly;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
