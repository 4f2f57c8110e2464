/*
 * Adds an extra skin to the Paladin survivor: a replacement body and sword mesh, one emissive
 * material, recoloured projectile ghosts, attack effects in a configurable colour and, optionally,
 * a swaying hair chain. Awake reads config, hooks effect registration and language tokens, and
 * defers AddSkin until the body catalog is available. AddSkin loads gzip-packed meshes and PNG
 * textures from embedded resources and builds the skin's SkinDef. It also gives the model extra
 * hair bones and attaches a YharimHairRig. That rig swaps the renderer's bone array and toggles
 * hair physics only while the skin's body mesh is on the renderer.
 */
using BepInEx;
using BepInEx.Configuration;
using PaladinMod.Modules;
using RoR2;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace YharimPaladin
{
    [BepInDependency("com.rob.Paladin", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(Guid, "YharimPaladin", "1.0.6")]
    public class YharimPaladinPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Chooses which set of Paladin effect assets and tint values the skin uses; Flame is the
        /// default and is also reached through the switch default branches.
        /// </summary>
        public enum EffectColor { Flame, Red, Yellow }

        /// <summary>
        /// A bone that exists only in the skin's mesh: its name, its parent's name (a base Paladin
        /// bone or an earlier extra bone) and its rest matrix in mesh space, whose inverse becomes
        /// its bindpose.
        /// </summary>
        public struct ExtraBone
        {
            public string name;
            public string parent;
            public Matrix4x4 rest;
        }

        public const string Guid = "com.talterix.YharimPaladin";
        private const string BodyName = "RobPaladinBody";
        private const string NameToken = "TALTERIX_SKIN_YHARIMPALADIN_NAME";
        private const string HGStandard = "RoR2/Base/Shaders/HGStandard.shader";

        private static ConfigEntry<bool> highPoly, hideCape, hairSway;
        private static ConfigEntry<float> emissionPower;
        private static ConfigEntry<EffectColor> effectColor;
        /// <summary>
        /// Inactive, scene-persistent parent for recoloured ghost clones, so the clones stay as
        /// dormant prefab templates and survive scene loads.
        /// </summary>
        private static GameObject prefabHolder;
        /// <summary>
        /// Built once, from the tint of the first RecolorClone call, and shared by every later
        /// clone.
        /// </summary>
        private static Texture2D tintRamp;

        private void Awake()
        {
            highPoly = Config.Bind("Model", "HighPoly", false, "Полная модель (~106k треугольников тело + 30k меч) вместо упрощённой (~22k + 2.5k).");
            hideCape = Config.Bind("Model", "HideCape", true, "Скрыть плащ Паладина (у Ярима сзади волосы).");
            hairSway = Config.Bind("Model", "HairSway", true, "Грива развевается (своя цепочка костей с физикой). false — грива жёстко следует за головой.");
            emissionPower = Config.Bind("Material", "EmissionPower", 2.4f, "Яркость свечения (_EmPower в HGStandard).");
            effectColor = Config.Bind("Effects", "EffectColor", EffectColor.Flame, "Цвет эффектов атак: Flame — огненный красно-оранжевый, Red — красный, Yellow — солнечный жёлтый.");

            // Handed to the Paladin module so it can ask for this skin's effects when it registers
            // its own.
            Effects.OnRegisterEffects += RegisterPaladinEffects;

            Language.onCurrentLanguageChanged += SetLanguageTokens;
            // Tokens are set now if a language is already loaded, and again on every later
            // language change.
            if (Language.currentLanguage != null)
            {
                SetLanguageTokens();
            }

            // Deferred because BodyCatalog.FindBodyPrefab in AddSkin needs the catalog to be
            // filled.
            BodyCatalog.availability.CallWhenAvailable(AddSkin);
        }

        private static void RegisterPaladinEffects()
        {
            var skinInfo = new Effects.PaladinSkinInfo
            {
                skinNameToken = NameToken,
                swingSoundString = "PaladinSwing",
                isWeaponBlunt = false,
            };

            // Each colour picks a passive effect, hit, swing and spin-slash assets, the
            // select-screen effect and the eye trail colour; Flame reuses the red hit effect but
            // has its own swing and slash assets.
            switch (effectColor.Value)
            {
                case EffectColor.Red:
                    skinInfo.passiveEffectType = PassiveEffect.Cascadia;
                    skinInfo.hitEffect = Asset.hitFXRed;
                    skinInfo.swingEffect = Asset.swordSwingRed;
                    skinInfo.spinSlashEffect = Asset.spinningSlashFXRed;
                    skinInfo.empoweredSpinSlashEffect = Asset.spinningSlashEmpoweredFXRed;
                    skinInfo.CSSEffect = PaladinCSSEffect.Cascadia;
                    skinInfo.eyeTrailColor = new Color(1f, 0.15f, 0.1f);
                    break;
                case EffectColor.Yellow:
                    skinInfo.passiveEffectType = PassiveEffect.SolarFlare;
                    skinInfo.hitEffect = Asset.hitFXYellow;
                    skinInfo.swingEffect = Asset.swordSwingYellow;
                    skinInfo.spinSlashEffect = Asset.spinningSlashFXYellow;
                    skinInfo.empoweredSpinSlashEffect = Asset.spinningSlashEmpoweredFXYellow;
                    skinInfo.CSSEffect = PaladinCSSEffect.SolarFlare;
                    skinInfo.eyeTrailColor = new Color(1f, 0.85f, 0.3f);
                    break;
                default:
                    skinInfo.passiveEffectType = PassiveEffect.BastionPaladin;
                    skinInfo.hitEffect = Asset.hitFXRed;
                    skinInfo.swingEffect = Asset.swordSwingFlame;
                    skinInfo.spinSlashEffect = Asset.spinningSlashFXFlame;
                    skinInfo.empoweredSpinSlashEffect = Asset.spinningSlashEmpoweredFXFlame;
                    skinInfo.CSSEffect = PaladinCSSEffect.BastionPaladin;
                    skinInfo.eyeTrailColor = new Color(1f, 0.45f, 0.1f);
                    break;
            }

            // The sword beam colour comes from EffectTint, so it matches the recoloured ghosts
            // built in CreateGhostReplacements.
            skinInfo.swordBeamProjectileColor = EffectTint();

            Effects.AddSkinInfo(skinInfo);
        }

        /// <summary>
        /// One colour per option, shared by the sword beam colour, ghost recolouring and the ramp
        /// texture.
        /// </summary>
        private static Color EffectTint()
        {
            switch (effectColor.Value)
            {
                case EffectColor.Red: return new Color(1f, 0.10f, 0.05f);
                case EffectColor.Yellow: return new Color(1f, 0.80f, 0.20f);
                default: return new Color(1f, 0.35f, 0.05f);
            }
        }

        /// <summary>
        /// Builds projectile ghost swaps for the sword beam and the shockwave; a projectile is left
        /// out if its prefab or, for the shockwave, its ghost is missing, so the array may hold
        /// zero, one or two entries.
        /// </summary>
        private SkinDefParams.ProjectileGhostReplacement[] CreateGhostReplacements()
        {
            var list = new System.Collections.Generic.List<SkinDefParams.ProjectileGhostReplacement>();
            Color tint = EffectTint();

            var beam = Projectiles.swordBeamProjectile;
            if (beam)
            {
                GameObject ghost;
                var skinInfo = Effects.GetSkinInfo(NameToken);
                // A ghost supplied by the Paladin module for this skin is preferred; the token
                // comparison confirms the returned info is this skin's entry and not some other
                // one.
                if (skinInfo.skinNameToken == NameToken && skinInfo.swordBeamProjectileGhost)
                {
                    ghost = skinInfo.swordBeamProjectileGhost;
                }
                else
                {
                    ghost = RecolorClone(beam.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab, tint);
                }
                list.Add(new SkinDefParams.ProjectileGhostReplacement
                {
                    projectilePrefab = beam,
                    projectileGhostReplacementPrefab = ghost
                });
            }

            var shockwave = Projectiles.shockwave;
            var shockwaveGhost = shockwave ? shockwave.GetComponent<RoR2.Projectile.ProjectileController>().ghostPrefab : null;
            if (shockwaveGhost)
            {
                list.Add(new SkinDefParams.ProjectileGhostReplacement
                {
                    projectilePrefab = shockwave,
                    projectileGhostReplacementPrefab = RecolorClone(shockwaveGhost, tint)
                });
            }

            Logger.LogInfo("Замены снарядов: " + string.Join(", ", list.Select(r => r.projectilePrefab.name)));
            return list.ToArray();
        }

        /// <summary>
        /// Returns null for a missing source. Otherwise the clone gets its own copies of every
        /// material, so the source prefab's shared materials stay untouched.
        /// </summary>
        private static GameObject RecolorClone(GameObject src, Color tint)
        {
            if (!src)
            {
                return null;
            }
            if (!prefabHolder)
            {
                prefabHolder = new GameObject("YharimPaladinPrefabs");
                prefabHolder.SetActive(false);
                Object.DontDestroyOnLoad(prefabHolder);
            }
            if (!tintRamp)
            {
                tintRamp = MakeRamp(tint);
            }

            GameObject clone = Object.Instantiate(src, prefabHolder.transform);
            clone.name = src.name + "Yharim";

            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                var mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i])
                    {
                        continue;
                    }
                    // Copying the material first keeps the colour changes on the clone, since
                    // sharedMaterials would otherwise point at assets used by the original ghost.
                    var m = new Material(mats[i]);
                    foreach (var prop in new[] { "_TintColor", "_Color" })
                    {
                        if (m.HasProperty(prop))
                        {
                            Color c = m.GetColor(prop);
                            // Only the RGB is replaced and each colour keeps its own alpha, so
                            // fades and transparency of the original effect remain.
                            m.SetColor(prop, new Color(tint.r, tint.g, tint.b, c.a));
                        }
                    }
                    if (m.HasProperty("_RemapTex"))
                    {
                        m.SetTexture("_RemapTex", tintRamp);
                    }
                    mats[i] = m;
                }
                renderer.sharedMaterials = mats;
            }
            foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Only the single-colour value of startColor is read and written, so a gradient or
                // random-colour start setting becomes one flat tinted colour.
                var c = main.startColor.color;
                main.startColor = new Color(tint.r, tint.g, tint.b, c.a);
            }
            foreach (var light in clone.GetComponentsInChildren<Light>(true))
            {
                light.color = tint;
            }
            return clone;
        }

        /// <summary>
        /// The 256x4 ramp runs from a quarter of the tint up to the full tint at the middle, then
        /// to a hotter near-white. For Flame (1, 0.35, 0.05) the hot end is Lerp with (1, 0.95,
        /// 0.8) at 0.6, which gives (1, 0.71, 0.5).
        /// </summary>
        private static Texture2D MakeRamp(Color tint)
        {
            var ramp = new Texture2D(256, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "YharimRamp" };
            Color hot = Color.Lerp(tint, new Color(1f, 0.95f, 0.8f), 0.6f);
            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                Color c = t < 0.5f ? Color.Lerp(tint * 0.25f, tint, t * 2f) : Color.Lerp(tint, hot, (t - 0.5f) * 2f);
                // Alpha rises linearly with x, so the dark end is transparent and the bright end
                // opaque.
                c.a = t;
                for (int y = 0; y < 4; y++) ramp.SetPixel(x, y, c);
            }
            ramp.Apply();
            return ramp;
        }

        private static void SetLanguageTokens()
        {
            var lang = Language.currentLanguage;
            // The Russian language gets its own spelling of the name, and every other language
            // gets the English one.
            lang?.SetStringByToken(NameToken, lang.name == "ru" ? "Ярим" : "Yharim");
            if (lang != Language.english)
            {
                // English is filled as well, so the token has a value when a string is looked up
                // through English instead of the current language.
                Language.english?.SetStringByToken(NameToken, "Yharim");
            }
        }

        /// <summary>
        /// Any exception while building the skin is logged and the skin is simply not added, so a
        /// missing resource or renderer cannot stop the plugin from loading.
        /// </summary>
        private void AddSkin()
        {
            try
            {
                var bodyPrefab = BodyCatalog.FindBodyPrefab(BodyName);
                if (!bodyPrefab)
                {
                    Logger.LogWarning("RobPaladinBody не найден, скин не добавлен");
                    return;
                }
                var modelRoot = bodyPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;
                var controller = modelRoot.GetComponent<ModelSkinController>();
                var characterModel = modelRoot.GetComponent<CharacterModel>();
                Renderer[] renderers = characterModel.baseRendererInfos.Select(i => i.renderer).ToArray();
                // Looks up a renderer by its GameObject name and falls back to a fixed index in
                // baseRendererInfos if no renderer has that name.
                Renderer Find(string goName, int fallback) =>
                    renderers.FirstOrDefault(renderer => renderer && renderer.gameObject.name == goName) ?? renderers[fallback];
                var smr = (SkinnedMeshRenderer)Find("meshPaladinDefault", 5);
                var swordRenderer = Find("meshPaladinDefault_Sword", 0);
                var capeRenderer = Find("meshPaladinDefault_Cape", 1);

                var bindposes = smr.sharedMesh.bindposes;
                // The mesh files are weighted against the Paladin's bone layout with this count,
                // so a different count is only logged here and loading goes on.
                if (bindposes.Length != 135 || smr.bones.Length != 135)
                {
                    Logger.LogWarning($"Ожидалось 135 костей, у Паладина {smr.bones.Length} (bindposes {bindposes.Length})");
                }

                string suffix = highPoly.Value ? "full" : "low";
                // Only the body reads extra bones. The sword mesh keeps the base bindposes,
                // because its weights point only at base bones.
                var bodyMesh = LoadMesh($"YharimBody_{suffix}.yhm", "YharimBody", bindposes, true, out ExtraBone[] bodyExtras);
                var swordMesh = LoadMesh($"YharimSword_{suffix}.yhm", "YharimSword", bindposes, false, out _);
                // The hair rig is added both to the in-game model and to the character select
                // display model, each sharing the same body mesh and extra-bone data.
                SetupHairRig(modelRoot, bodyMesh, bindposes, bodyExtras);
                if (Prefabs.paladinDisplayPrefab)
                {
                    SetupHairRig(Prefabs.paladinDisplayPrefab, bodyMesh, bindposes, bodyExtras);
                }

                var material = CreateMaterial();

                var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skinParams.name = "YharimPaladinParams";
                skinParams.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    RendererInfo(smr, material),
                    RendererInfo(swordRenderer, material)
                };
                skinParams.meshReplacements = new SkinDefParams.MeshReplacement[]
                {
                    new SkinDefParams.MeshReplacement { renderer = smr, mesh = bodyMesh },
                    new SkinDefParams.MeshReplacement { renderer = swordRenderer, mesh = swordMesh }
                };
                // With HideCape on, the skin turns off the cape's GameObject; otherwise it leaves
                // activations alone.
                skinParams.gameObjectActivations = hideCape.Value
                    ? new[] { new SkinDefParams.GameObjectActivation { gameObject = capeRenderer.gameObject, shouldActivate = false } }
                    : Array.Empty<SkinDefParams.GameObjectActivation>();
                skinParams.projectileGhostReplacements = CreateGhostReplacements();

                var skinDef = ScriptableObject.CreateInstance<SkinDef>();
                skinDef.name = "YharimPaladin";
                skinDef.nameToken = NameToken;
                skinDef.icon = LoadSprite("icon_skin.png");
                skinDef.rootObject = modelRoot;
                // The first existing skin, normally the default one, is used as the base skin; the
                // new skin's own params are applied over it.
                skinDef.baseSkins = controller.skins.Length == 0 ? Array.Empty<SkinDef>() : new[] { controller.skins[0] };
                skinDef.skinDefParams = skinParams;

                // The skin is added after every existing skin, so its index equals the old skin
                // count.
                Array.Resize(ref controller.skins, controller.skins.Length + 1);
                controller.skins[controller.skins.Length - 1] = skinDef;

                Logger.LogInfo($"Скин Ярима добавлен ({suffix}: тело {bodyMesh.vertexCount} верш., меч {swordMesh.vertexCount} верш.)");
            }
            catch (Exception e)
            {
                Logger.LogError($"Не удалось добавить скин Ярима: {e}");
            }
        }

        /// <summary>
        /// Shadows are cast from both faces, which suits the material's culling being turned off in
        /// CreateMaterial.
        /// </summary>
        private static CharacterModel.RendererInfo RendererInfo(Renderer renderer, Material material) => new CharacterModel.RendererInfo
        {
            renderer = renderer,
            defaultMaterial = material,
            defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided,
            ignoreOverlays = false
        };

        private static Material CreateMaterial()
        {
            // WaitForCompletion blocks until the shader has loaded, so the material is ready
            // before the SkinDef refers to it.
            var shader = Addressables.LoadAssetAsync<Shader>(HGStandard).WaitForCompletion();
            var material = new Material(shader) { name = "YharimMat" };
            material.SetTexture("_MainTex", LoadColorTexture("yharim_atlas.png"));
            material.SetColor("_Color", Color.white);
            material.SetTexture("_EmTex", LoadColorTexture("yharim_emission.png"));
            material.SetColor("_EmColor", Color.white);
            material.SetFloat("_EmPower", emissionPower.Value);
            // Turning off culling draws back faces too, so single-sided parts of the mesh are not
            // see-through.
            material.SetFloat("_Cull", 0f);   // UnityEngine.Rendering.CullMode.Off
            return material;
        }

        /// <summary>
        /// Embedded resources are found by the assembly's resource name prefix; a missing one
        /// throws, and AddSkin catches that.
        /// </summary>
        private static Stream Resource(string name) =>
            System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("YharimPaladin." + name)
            ?? throw new FileNotFoundException("Нет ресурса " + name);

        private static Texture2D LoadTexture(string name)
        {
            using var stream = Resource(name);
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // PNG.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = name, wrapMode = TextureWrapMode.Clamp };
            tex.LoadImage(ms.ToArray());
            return tex;
        }

        /// <summary>
        /// Reads the PNG, converts RGB from gamma to linear by hand and stores the result in a
        /// texture flagged linear, so sampling applies no further sRGB conversion. For example, 0.5
        /// becomes about 0.214, while alpha stays as it is.
        /// </summary>
        private static Texture2D LoadColorTexture(string name)
        {
            var src = LoadTexture(name);
            var pixels = src.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color(Mathf.GammaToLinearSpace(pixels[i].r), Mathf.GammaToLinearSpace(pixels[i].g), Mathf.GammaToLinearSpace(pixels[i].b), pixels[i].a);
            }
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, true) { name = name, wrapMode = TextureWrapMode.Clamp };
            tex.SetPixels(pixels);
            tex.Apply(updateMipmaps: true);
            // The temporary decoded texture is no longer needed after its pixels are copied.
            Destroy(src);
            return tex;
        }

        private static Sprite LoadSprite(string name)
        {
            var tex = LoadTexture(name);
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Format: a gzip stream holding a 4-character tag, the vertex count and index count, then
        /// separate blocks of positions, normals, UVs, four byte bone indices, four float weights
        /// and int indices. A YHM2 tag adds a list of extra bones. Bone indices are bytes, so at
        /// most 256 bones can be addressed.
        /// </summary>
        private static Mesh LoadMesh(string resource, string name, Matrix4x4[] bindposes, bool useExtras, out ExtraBone[] extras)
        {
            using var gz = new GZipStream(Resource(resource), CompressionMode.Decompress);
            using var r = new BinaryReader(gz);
            string magic = new string(r.ReadChars(4));
            if (magic != "YHM1" && magic != "YHM2")
            {
                throw new InvalidDataException(resource + ": неверный формат");
            }
            int vc = r.ReadInt32();
            int ic = r.ReadInt32();

            var verts = new Vector3[vc];
            var normals = new Vector3[vc];
            var uvs = new Vector2[vc];
            var weights = new BoneWeight[vc];
            var tris = new int[ic];

            for (int i = 0; i < vc; i++)
            {
                verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }
            for (int i = 0; i < vc; i++)
            {
                normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }
            for (int i = 0; i < vc; i++)
            {
                uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            }
            for (int i = 0; i < vc; i++)
            {
                weights[i].boneIndex0 = r.ReadByte();
                weights[i].boneIndex1 = r.ReadByte();
                weights[i].boneIndex2 = r.ReadByte();
                weights[i].boneIndex3 = r.ReadByte();
            }
            for (int i = 0; i < vc; i++)
            {
                weights[i].weight0 = r.ReadSingle();
                weights[i].weight1 = r.ReadSingle();
                weights[i].weight2 = r.ReadSingle();
                weights[i].weight3 = r.ReadSingle();
            }
            for (int i = 0; i < ic; i++)
            {
                tris[i] = r.ReadInt32();
            }

            extras = Array.Empty<ExtraBone>();
            if (magic == "YHM2")
            {
                extras = new ExtraBone[r.ReadInt32()];
                for (int e = 0; e < extras.Length; e++)
                {
                    // Each name is preceded by one length byte that gives its character count.
                    extras[e].name = new string(r.ReadChars(r.ReadByte()));
                    extras[e].parent = new string(r.ReadChars(r.ReadByte()));
                    Matrix4x4 m = default;
                    for (int c = 0; c < 16; c++)
                    {
                        // The 16 floats are stored row by row: c = 6 writes row 1, column 2.
                        m[c / 4, c % 4] = r.ReadSingle();
                    }
                    extras[e].rest = m;
                }
            }

            if (useExtras && extras.Length != 0)
            {
                // Extra bindposes are appended after the base ones, so extra bone i is addressed
                // as base count plus i; YharimHairRig appends hair transforms in that same order.
                bindposes = bindposes.Concat(extras.Select(e => e.rest.inverse)).ToArray();
            }

            var mesh = new Mesh
            {
                name = name,
                indexFormat = vc > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = verts,
                normals = normals,
                uv = uvs,
                boneWeights = weights,
                bindposes = bindposes,
                triangles = tris
            };
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Creates one transform per extra bone under the model's Paladin bones. It does nothing if
        /// the main renderer, the bones or the head bone are missing, or if there are no extras.
        /// </summary>
        private static void SetupHairRig(GameObject modelRoot, Mesh ourMesh, Matrix4x4[] baseBindposes, ExtraBone[] extras)
        {
            var mainSmr = modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(r => r.name == "meshPaladinDefault");
            if (!mainSmr || extras.Length == 0)
            {
                return;
            }
            var baseBones = mainSmr.bones;
            Transform Bone(string n) => baseBones.FirstOrDefault(b => b && b.name == n);
            int headIdx = Array.FindIndex(baseBones, b => b && b.name == "head");
            if (headIdx < 0)
            {
                return;
            }

            var boneMap = new System.Collections.Generic.Dictionary<string, (Transform bone, Matrix4x4 rest)>();
            var hairBones = new Transform[extras.Length];
            for (int i = 0; i < extras.Length; i++)
            {
                var e = extras[i];
                Transform p;
                Matrix4x4 local;
                // A parent can be found among hair bones only if it appeared earlier in the list;
                // otherwise the bone is attached to the base bone with that name, or to the head
                // if no bone has that name.
                if (boneMap.TryGetValue(e.parent, out var parentHair))
                {
                    p = parentHair.bone;
                    // Both rests are in mesh space, so the inverse of the parent's rest times the
                    // child's rest gives the child's pose relative to its parent.
                    local = parentHair.rest.inverse * e.rest;
                }
                else
                {
                    p = Bone(e.parent) ?? baseBones[headIdx];
                    // A base bone's bindpose is the inverse of its mesh-space rest, so this
                    // product is likewise the hair bone's pose relative to that base bone.
                    local = baseBindposes[Array.IndexOf(baseBones, p)] * e.rest;
                }
                var bone = new GameObject(e.name).transform;
                bone.SetParent(p, false);
                bone.localPosition = local.GetColumn(3);
                bone.localRotation = local.rotation;
                bone.localScale = local.lossyScale;
                boneMap[e.name] = (bone, e.rest);
                hairBones[i] = bone;
            }

            DynamicBone db = null;
            if (hairSway.Value)
            {
                // Physics are rooted at the first extra bone, which therefore has to be the top of
                // the chain.
                db = hairBones[0].gameObject.AddComponent<DynamicBone>();
                db.m_Root = hairBones[0];
                db.m_UpdateRate = 60f;
                db.m_Damping = 0.2f;
                db.m_Elasticity = 0.06f;
                db.m_Stiffness = 0.25f;
                db.m_Inert = 0.45f;
                db.m_Radius = 0.06f;
                db.m_Gravity = new Vector3(0f, -0.02f, 0f);
                db.m_Colliders = new System.Collections.Generic.List<DynamicBoneCollider>();
                // Colliders on two spine bones keep the swaying hair from swinging through the
                // torso.
                foreach (var (boneName, radius) in new[] { ("spine.003", 0.30f), ("spine.001", 0.28f) })
                {
                    var cb = Bone(boneName);
                    if (cb)
                    {
                        var col = cb.gameObject.AddComponent<DynamicBoneCollider>();
                        col.m_Radius = radius;
                        db.m_Colliders.Add(col);
                    }
                }
                // Physics stay off until YharimHairRig sees the skin's mesh in use, so other skins
                // get no hair simulation.
                db.enabled = false;
            }

            var rig = modelRoot.AddComponent<YharimHairRig>();
            rig.smr = mainSmr;
            rig.baseBones = baseBones;
            rig.hairBones = hairBones;
            rig.ourMesh = ourMesh;
            rig.dynamicBone = db;
        }
    }

    /// <summary>
    /// Extends a skinned renderer's bone array with the hair bones while the skin's body mesh is on
    /// it, and restores the base bones when another mesh is swapped in.
    /// </summary>
    public class YharimHairRig : MonoBehaviour
    {
        public SkinnedMeshRenderer smr;
        public Transform[] baseBones;
        public Transform[] hairBones;
        public Mesh ourMesh;
        public DynamicBone dynamicBone;
        /// <summary>
        /// Starts false, so the first Sync that finds the skin's mesh applies the hair bones.
        /// </summary>
        private bool applied;

        private void OnEnable() => Sync();
        /// <summary>
        /// Checked every frame after animation, so a skin change made at any time is picked up
        /// within one frame.
        /// </summary>
        private void LateUpdate() => Sync();

        private void Sync()
        {
            if (!smr)
            {
                return;
            }
            bool wanted = ourMesh && smr.sharedMesh == ourMesh;
            // Does nothing unless the mesh state has changed, so the bone array is not rebuilt on
            // every frame.
            if (wanted == applied)
            {
                return;
            }
            // Hair transforms go after the base bones, in the order of the bindposes that LoadMesh
            // appended to the body mesh.
            smr.bones = wanted ? baseBones.Concat(hairBones).ToArray() : baseBones;
            if (dynamicBone)
            {
                dynamicBone.enabled = wanted;
            }
            applied = wanted;
        }
    }
}
