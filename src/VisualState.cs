/*
 * Records the starting values of an effect's lights, materials, particle systems and root scale,
 * inactive children included, and rewrites them from those records each time Apply gets a
 * VisualOptions. Because Apply multiplies the recorded values and not the live ones, it can run
 * every frame without compounding. Lights are the exception: the game may change them, so each
 * write is remembered and a live value that differs from it becomes the new base.
 * ReleaseLightWrites hands the bases back so the game's own changes act on unmodified values.
 * Every step skips what Unity has destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EffectsControl
{
    /// <summary>
    /// The originals of one effect's lights, materials, particles and scale, and the options
    /// applied over them.
    /// </summary>
    internal sealed class VisualState
    {
        private const string EmissionColor = "_EmissionColor";
        private readonly GameObject root;
        private readonly Vector3 scale;
        private readonly List<LightValues> lights = new List<LightValues>();
        private readonly List<MaterialValues> materials = new List<MaterialValues>();
        private readonly List<ParticleValues> particles = new List<ParticleValues>();

        public VisualState(GameObject root, EffectStage stage)
        {
            this.root = root;
            Stage = stage;
            scale = root.transform.localScale;
            var lightComponents = root.GetComponentsInChildren<Light>(true);
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            var systems = root.GetComponentsInChildren<ParticleSystem>(true);
            // True only when the hierarchy has no light, renderer or particle system at all,
            // inactive ones counted; the root's scale alone does not count.
            Empty = lightComponents.Length == 0 && renderers.Length == 0 && systems.Length == 0;
            foreach (var light in lightComponents)
            {
                // The written values start equal to the live ones, so the first Apply sees no game
                // change and keeps these as the base.
                lights.Add(new LightValues
                {
                    Light = light,
                    Intensity = light.intensity,
                    Color = light.color,
                    WrittenIntensity = light.intensity,
                    WrittenColor = light.color
                });
            }
            foreach (var renderer in renderers)
            {
                foreach (var material in renderer.materials)
                {
                    if (!material)
                        continue;
                    // A material without an emission colour keeps Emission at its default and is
                    // never given one by Apply.
                    var emissive = material.HasProperty(EmissionColor);
                    materials.Add(new MaterialValues
                    {
                        Material = material,
                        Color = material.color,
                        Emissive = emissive,
                        Emission = emissive ? material.GetColor(EmissionColor) : default(Color)
                    });
                }
            }
            foreach (var system in systems)
            {
                particles.Add(new ParticleValues
                {
                    System = system,
                    StartSize = system.main.startSizeMultiplier,
                    Rate = system.emission.rateOverTimeMultiplier
                });
            }
        }

        public EffectStage Stage { get; private set; }
        public bool Empty { get; private set; }

        /// <summary>
        /// Always works from the originals, so applying every frame never compounds.
        /// </summary>
        public void Apply(VisualOptions options)
        {
            // A destroyed root is left alone, but the recorded lights, materials and systems are
            // still handled one by one, each with its own check.
            if (root)
            {
                // Only y carries ovality: with Size 2 and ShieldOvality 0.5, a scale of (1, 1, 1)
                // becomes (2, 3, 2).
                root.transform.localScale = new Vector3(scale.x * options.Size,
                    scale.y * options.Size * (1f + options.ShieldOvality), scale.z * options.Size);
            }
            foreach (var values in lights)
            {
                if (!values.Light)
                    continue;
                // A value that differs from the last write was set by the game, and is its new
                // base.
                if (values.Light.intensity != values.WrittenIntensity)
                    values.Intensity = values.Light.intensity;
                if (!values.Light.color.Equals(values.WrittenColor))
                    values.Color = values.Light.color;
                // With a base intensity of 2 and Light 1.5, this writes 3, and Write records 3, so
                // the next frame sees no game change and multiplies from 2 again.
                Write(values, values.Intensity * options.Light, Tinted(values.Color, options));
            }
            foreach (var values in materials)
            {
                if (!values.Material)
                    continue;
                var color = Tinted(values.Color, options);
                // Opacity scales only alpha, which the tint leaves untouched; a base alpha of 0.8
                // with Opacity 0.5 gives 0.4.
                color.a *= options.Opacity;
                values.Material.color = color;
                if (values.Emissive)
                {
                    // Emission gets the tint and then Glow on its RGB, but never Opacity.
                    values.Material.SetColor(EmissionColor,
                        Scaled(Tinted(values.Emission, options), options.Glow));
                }
            }
            foreach (var values in particles)
            {
                if (!values.System)
                    continue;
                // main and emission are handles onto the system, so setting a property on these
                // locals changes the system itself.
                var main = values.System.main;
                main.startSizeMultiplier = values.StartSize * options.Size;
                var emission = values.System.emission;
                emission.rateOverTimeMultiplier = values.Rate * options.Density;
            }
        }

        /// <summary>
        /// Puts the lights back to their base values, so that the game's own light animation runs
        /// on those. A light that the game changed since the last write is left to the next Apply.
        /// </summary>
        public void ReleaseLightWrites()
        {
            foreach (var values in lights)
            {
                if (values.Light && values.Light.intensity == values.WrittenIntensity &&
                    values.Light.color.Equals(values.WrittenColor))
                {
                    // Write records the base as the written value, so the next Apply still sees no
                    // game change and multiplies from the same base.
                    Write(values, values.Intensity, values.Color);
                }
            }
        }

        /// <summary>
        /// Original options give every recorded value back, skipping what is already destroyed.
        /// </summary>
        public void Dispose()
        {
            Apply(VisualOptions.Original());
        }

        private static void Write(LightValues values, float intensity, Color color)
        {
            // Every write to the live light is also stored here; comparing the live values with
            // these is how Apply and ReleaseLightWrites tell the game's changes from this object's
            // own.
            values.Light.intensity = values.WrittenIntensity = intensity;
            values.Light.color = values.WrittenColor = color;
        }

        private static Color Tinted(Color color, VisualOptions options)
        {
            // Alpha is never tinted, so only Opacity changes transparency.
            return options.TintEnabled
                ? new Color(color.r * options.Tint.r, color.g * options.Tint.g,
                    color.b * options.Tint.b, color.a)
                : color;
        }

        private static Color Scaled(Color color, float factor)
        {
            return new Color(color.r * factor, color.g * factor, color.b * factor, color.a);
        }

        private sealed class LightValues
        {
            public Light Light;
            public float Intensity;
            public Color Color;
            public float WrittenIntensity;
            public Color WrittenColor;
        }

        private sealed class MaterialValues
        {
            public Material Material;
            public Color Color;
            public bool Emissive;
            public Color Emission;
        }

        private sealed class ParticleValues
        {
            public ParticleSystem System;
            public float StartSize;
            public float Rate;
        }
    }
}
