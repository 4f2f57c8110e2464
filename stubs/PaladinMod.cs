// Stand-in for the Paladin survivor mod (com.rob.Paladin): its plug-in builds placeholder content
// (models without art, empty effects) in Awake and registers effects in Start, as the mod does.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using PaladinMod.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace PaladinMod
{
    [BepInPlugin("com.rob.Paladin", "Paladin", "1.0.0")]
    public class PaladinPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            foreach (var field in typeof(Asset).GetFields())
            {
                field.SetValue(null, new GameObject(field.Name));
            }
            Prefabs.paladinPrefab = new GameObject("RobPaladinBody");
            var model = Model("mdlPaladin");
            model.transform.SetParent(Prefabs.paladinPrefab.transform, false);
            Prefabs.paladinPrefab.AddComponent<ModelLocator>().modelTransform = model.transform;
            Prefabs.paladinDisplayPrefab = Model("PaladinDisplay");
            Projectiles.swordBeamProjectile = Projectile("PaladinSwordBeam");
            Projectiles.shockwave = Projectile("PaladinShockwave");
        }

        // Effects are registered once every plug-in has loaded.
        private void Start() => Effects.RegisterEffects();

        private static GameObject Model(string name)
        {
            var model = new GameObject(name);
            var bones = new Transform[135];
            var bindposes = new Matrix4x4[135];
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject(i == 100 ? "head" : i == 80 ? "spine.003" : i == 60 ? "spine.001" : "bone" + i).transform;
                bones[i].SetParent(model.transform, false);
                bones[i].localPosition = new Vector3(0f, i / 100f, 0f);
                // A bindpose is the inverse of the bone's model-space matrix.
                bindposes[i] = Matrix4x4.Translate(bones[i].localPosition).inverse;
            }
            var parts = new[] { "_Sword", "_Cape", "_Part2", "_Part3", "_Part4", "" }.Select(part =>
            {
                var renderer = new GameObject("meshPaladinDefault" + part).AddComponent<SkinnedMeshRenderer>();
                renderer.transform.SetParent(model.transform, false);
                renderer.sharedMesh = new Mesh { name = renderer.name, vertices = new Vector3[3], bindposes = bindposes };
                renderer.bones = bones;
                return renderer;
            }).ToArray();
            model.AddComponent<CharacterModel>().baseRendererInfos = parts.Select(r => new CharacterModel.RendererInfo { renderer = r }).ToArray();

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinPaladinDefault";
            skin.nameToken = "PALADIN_DEFAULT_SKIN_NAME";
            skin.rootObject = model;
            skin.baseSkins = new SkinDef[0];
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.meshReplacements = new[] { parts[0], parts[5] }
                .Select(r => new SkinDefParams.MeshReplacement { renderer = r, mesh = r.sharedMesh }).ToArray();
            skin.skinDefParams.gameObjectActivations = new[] { new SkinDefParams.GameObjectActivation { gameObject = parts[1].gameObject, shouldActivate = true } };
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return model;
        }

        private static GameObject Projectile(string name)
        {
            var colour = new Color(0.3f, 0.7f, 1f, 0.8f);
            var ghost = new GameObject(name + "Ghost");
            var material = new Material(new Shader()) { name = name + "Mat" };
            material.SetColor("_TintColor", colour);
            material.SetTexture("_RemapTex", new Texture2D(256, 4, TextureFormat.RGBA32, false));
            ghost.AddComponent<Renderer>().sharedMaterials = new[] { material };
            var particles = new GameObject("Particles");
            particles.transform.SetParent(ghost.transform, false);
            var main = particles.AddComponent<ParticleSystem>().main;
            main.startColor = colour;
            particles.AddComponent<Light>().color = colour;

            var projectile = new GameObject(name);
            projectile.AddComponent<ProjectileController>().ghostPrefab = ghost;
            return projectile;
        }
    }
}

namespace PaladinMod.Modules
{
    public enum PassiveEffect
    {
        Cascadia,
        SolarFlare,
        BastionPaladin
    }

    public enum PaladinCSSEffect
    {
        Cascadia,
        SolarFlare,
        BastionPaladin
    }

    public static class Effects
    {
        private static readonly Dictionary<string, PaladinSkinInfo> skinInfos = new Dictionary<string, PaladinSkinInfo>();

        public static event Action OnRegisterEffects;

        public static void AddSkinInfo(PaladinSkinInfo info) => skinInfos[info.skinNameToken] = info;

        public static PaladinSkinInfo GetSkinInfo(string token) => skinInfos.TryGetValue(token, out var info) ? info : default;

        internal static void RegisterEffects() => OnRegisterEffects?.Invoke();

        public struct PaladinSkinInfo
        {
            public string skinNameToken, swingSoundString;
            public bool isWeaponBlunt;
            public PassiveEffect passiveEffectType;
            public GameObject hitEffect, swingEffect, spinSlashEffect, empoweredSpinSlashEffect;
            public PaladinCSSEffect CSSEffect;
            public Color eyeTrailColor, swordBeamProjectileColor;
            public GameObject swordBeamProjectileGhost;
        }
    }

    public static class Asset
    {
        public static GameObject hitFXRed, hitFXYellow, swordSwingRed, swordSwingYellow, swordSwingFlame,
            spinningSlashFXRed, spinningSlashFXYellow, spinningSlashFXFlame,
            spinningSlashEmpoweredFXRed, spinningSlashEmpoweredFXYellow, spinningSlashEmpoweredFXFlame;
    }

    public static class Projectiles
    {
        public static GameObject swordBeamProjectile, shockwave;
    }

    public static class Prefabs
    {
        // paladinPrefab is the body, which the game's catalog takes.
        public static GameObject paladinPrefab, paladinDisplayPrefab;
    }
}
