/*
 * Tests that start the game host in a new temporary folder with an optional config file, then
 * check what the YharimPaladin plugin added: the skin list and skin parameters, the effect set,
 * the localized name, the recoloured projectile ghosts and the hair bone rig. Each test calls
 * Start first, which resets the working directory and reloads through Host, and then reads the
 * shared static results on Host, Effects, Projectiles, Prefabs and Language.
 */
using System;
using System.IO;
using System.Linq;
using PaladinMod.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

// The stand-ins keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the game as example/ does, in a new folder holding the given cfg, if any.
public class PluginTests
{
    /// <summary>
    /// Name token used to find the skin, and also the key for Effects.GetSkinInfo and
    /// Language.GetString.
    /// </summary>
    private const string Token = "TALTERIX_SKIN_YHARIMPALADIN_NAME";

    /// <summary>
    /// Returns the first skin carrying Token, or null when the plugin added none.
    /// </summary>
    private static SkinDef Start(string cfg = null, string language = "en", bool withPaladinBody = true)
    {
        // A new folder for each call means a cfg written by an earlier test cannot leak into this
        // one.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        if (cfg != null)
        {
            Directory.CreateDirectory("BepInEx/config");
            // The cfg is written before Host.Start so it exists when the plugin reads its config;
            // with a null cfg the plugin sees no file and uses its defaults.
            File.WriteAllText("BepInEx/config/com.talterix.YharimPaladin.cfg", cfg);
        }
        Host.Start(language, withPaladinBody);
        return Host.Skins.FirstOrDefault(s => s.nameToken == Token);
    }

    [Fact]
    public void WithoutCfgTheLowSkinIsAddedAfterPaladinsWithTheCapeHidden()
    {
        var skin = Start();
        Assert.Equal(new[] { "skinPaladinDefault", "YharimPaladin" }, Host.Skins.Select(s => s.name));
        Assert.Same(Host.Skins[0], skin.baseSkins.Single());
        // With defaults the low meshes are used; the next test expects 12 and 6 vertices for the
        // full ones.
        Assert.Equal(new[] { 6, 3 }, skin.skinDefParams.meshReplacements.Select(r => r.mesh.vertexCount));
        var cape = Assert.Single(skin.skinDefParams.gameObjectActivations);
        Assert.Equal(("meshPaladinDefault_Cape", false), (cape.gameObject.name, cape.shouldActivate));
        var material = skin.skinDefParams.rendererInfos[0].defaultMaterial;
        Assert.Equal(2.4f, material.GetFloat("_EmPower"));
        // The placeholder atlas is sRGB 128/255 red, which is about 0.216 linear.
        Assert.Equal(0.216, material.GetTexture("_MainTex").GetPixels()[0].r, 3);
        Assert.Equal("icon_skin.png", skin.icon.texture.name);
    }

    [Fact]
    public void CfgValuesPickTheFullMeshesTheCapeAndTheEmission()
    {
        // The comment line and blank line check that the parser skips them.
        var skin = Start("[Model]\nHighPoly = true\n# kept\nHideCape = false\n\n[Material]\nEmissionPower = 3\n");
        Assert.Equal(new[] { 12, 6 }, skin.skinDefParams.meshReplacements.Select(r => r.mesh.vertexCount));
        // With HideCape = false there are no activations, so the cape stays as Paladin has it.
        Assert.Empty(skin.skinDefParams.gameObjectActivations);
        Assert.Equal(3f, skin.skinDefParams.rendererInfos[1].defaultMaterial.GetFloat("_EmPower"));
    }

    [Fact]
    public void WithoutPaladinsBodyNoSkinIsAddedAndAWarningIsLogged()
    {
        var console = Console.Out;
        var log = new StringWriter();
        // Output is captured so the plugin's warning can be read back.
        Console.SetOut(log);
        try
        {
            Assert.Null(Start(withPaladinBody: false));
        }
        finally
        {
            // Restoring in finally keeps later tests from writing into this StringWriter if the
            // assertion fails.
            Console.SetOut(console);
        }
        // Only Paladin's own default skin remains.
        Assert.Single(Host.Skins);
        Assert.Contains("[Warning:YharimPaladin] RobPaladinBody не найден, скин не добавлен", log.ToString());
    }

    [Theory]
    [InlineData("Flame", PassiveEffect.BastionPaladin, "swordSwingFlame", 0.45f, 0.35f)]
    [InlineData("Red", PassiveEffect.Cascadia, "swordSwingRed", 0.15f, 0.10f)]
    [InlineData("Yellow", PassiveEffect.SolarFlare, "swordSwingYellow", 0.85f, 0.80f)]
    public void EffectColorPicksPaladinsEffectSet(string color, PassiveEffect passive, string swing, float eyeGreen, float beamGreen)
    {
        Start($"[Effects]\nEffectColor = {color}\n");
        var info = Effects.GetSkinInfo(Token);
        Assert.Equal(passive, info.passiveEffectType);
        // The two are compared by name.
        Assert.Equal(passive.ToString(), info.CSSEffect.ToString());
        Assert.Equal(swing, info.swingEffect.name);
        // Red is 1 in every row; only the green channel tells the colours apart.
        Assert.Equal((1f, eyeGreen), (info.eyeTrailColor.r, info.eyeTrailColor.g));
        Assert.Equal((1f, beamGreen), (info.swordBeamProjectileColor.r, info.swordBeamProjectileColor.g));
    }

    [Fact]
    public void TheNameFollowsTheLanguageSetBeforeAndAfterLoading()
    {
        // Here the language is set before loading; the last check switches it after loading.
        Start(language: "ru");
        Assert.Equal("Ярим", Language.GetString(Token));
        Start(language: "en");
        Assert.Equal("Yharim", Language.GetString(Token));
        Language.SetCurrentLanguage("ru");
        Assert.Equal("Ярим", Language.GetString(Token));
    }

    [Fact]
    public void GhostsAreRecolouredClonesAndPaladinsKeepTheirColours()
    {
        var replacements = Start("[Effects]\nEffectColor = Red\n").skinDefParams.projectileGhostReplacements;
        // The replacements come in this order: sword beam first, then shockwave.
        Assert.Equal(new[] { Projectiles.swordBeamProjectile, Projectiles.shockwave }, replacements.Select(r => r.projectilePrefab));
        foreach (var replacement in replacements)
        {
            var original = replacement.projectilePrefab.GetComponent<ProjectileController>().ghostPrefab;
            var clone = replacement.projectileGhostReplacementPrefab;
            Assert.Equal(original.name + "Yharim", clone.name);
            // An inactive parent keeps the clones inactive in the hierarchy.
            Assert.Equal(("YharimPaladinPrefabs", false), (clone.transform.parent.name, clone.transform.parent.gameObject.activeSelf));

            var material = clone.GetComponent<Renderer>().sharedMaterials[0];
            var tint = material.GetColor("_TintColor");
            Assert.Equal((1f, 0.1f, 0.05f, 0.8f), (tint.r, tint.g, tint.b, tint.a));
            var ramp = material.GetTexture("_RemapTex").GetPixels();
            // Alpha rises from 0 at index 0 to 1 at index 255.
            Assert.Equal((1024, 0f, 1f), (ramp.Length, ramp[0].a, ramp[255].a));
            Assert.Equal(0.1f, clone.GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor.color.g);
            Assert.Equal(0.1f, clone.GetComponentsInChildren<Light>(true)[0].color.g);

            // The originals keep green 0.7 and their own ramp texture, so the clones did not edit
            // the shared materials.
            var originalMaterial = original.GetComponent<Renderer>().sharedMaterials[0];
            Assert.Equal(0.7f, originalMaterial.GetColor("_TintColor").g);
            Assert.NotSame(material.GetTexture("_RemapTex"), originalMaterial.GetTexture("_RemapTex"));
            Assert.Equal(0.7f, original.GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor.color.g);
            Assert.Equal(0.7f, original.GetComponentsInChildren<Light>(true)[0].color.g);
        }
    }

    [Fact]
    public void TheHairBonesJoinOnlyWhileTheYharimMeshIsShown()
    {
        var skin = Start();
        var smr = Host.Model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "meshPaladinDefault");
        Host.Show(skin);
        // Paladin's mesh has 135 bones, so the two hair bones take indices 135 and 136.
        Assert.Equal(new[] { "hair.0", "hair.1" }, smr.bones.Skip(135).Select(b => b.name));
        // The placeholder rests are turned 90 degrees about Y: the first at (0, 1.05, -0.1), under
        // the head at (0, 1, 0), the second at (0, 0.85, -0.15).
        var (first, second) = (smr.bones[135], smr.bones[136]);
        Assert.Equal("head", first.parent.name);
        // (0, 1.05, -0.1) minus the head's (0, 1, 0) gives (0, 0.05, -0.1); rounding to 4 places
        // absorbs float error.
        Assert.Equal((0f, 0.05f, -0.1f), (first.localPosition.x, (float)Math.Round(first.localPosition.y, 4), (float)Math.Round(first.localPosition.z, 4)));
        // A 90 degree turn about Y has y = w ≈ 0.7071, so their product is 0.5.
        Assert.Equal(0.5, first.localRotation.y * first.localRotation.w, 4);
        Assert.Same(first, second.parent);
        // The world offset from first to second is (0, -0.2, -0.05); in first's frame, turned 90
        // degrees about Y, that offset becomes (0.05, -0.2, 0).
        Assert.Equal(0.05, second.localPosition.x, 4);
        var sway = first.GetComponent<DynamicBone>();
        Assert.True(sway.enabled);
        Assert.Equal(new[] { "spine.003", "spine.001" }, sway.m_Colliders.Select(c => c.name));

        // Showing the default skin takes the hair bones off again and turns the sway off.
        Host.Show(Host.Skins[0]);
        Assert.Equal(135, smr.bones.Length);
        Assert.False(sway.enabled);
        // The display prefab has its own two hair bones, separate from the ones on the body model.
        var display = Prefabs.paladinDisplayPrefab.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("hair.")).ToArray();
        Assert.Equal(2, display.Length);
        Assert.DoesNotContain(first, display);

        // Without sway the bones still swap, and no DynamicBone is added.
        skin = Start("[Model]\nHairSway = false\n");
        Host.Show(skin);
        // 135 + 2 = 137 bones, read through the rig component's smr field.
        Assert.Equal(137, Host.Model.GetComponent<YharimPaladin.YharimHairRig>().smr.bones.Length);
        Assert.Empty(Host.Model.GetComponentsInChildren<DynamicBone>(true));
    }
}
