// Stand-in for the game: its language, body catalog, model and skin types, holding what the
// plug-in sets on them. DynamicBone only holds its settings: the swaying is the game's physics.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class Language
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        private Language(string name)
        {
            this.name = name;
        }

        public static event Action onCurrentLanguageChanged;

        public static Language english { get; } = new Language("en");

        public static Language currentLanguage { get; private set; }

        public string name { get; }

        public void SetStringByToken(string token, string text) => strings[token] = text;

        // The game's part: a language other than English is loaded afresh when it is chosen.
        public static void SetCurrentLanguage(string languageName)
        {
            currentLanguage = languageName == english.name ? english : new Language(languageName);
            onCurrentLanguageChanged?.Invoke();
        }

        // The game's part: a token missing in the current language is read from English.
        public static string GetString(string token) =>
            currentLanguage.strings.TryGetValue(token, out var text) || english.strings.TryGetValue(token, out text) ? text : token;
    }

    public class ResourceAvailability
    {
        private Action onAvailable;
        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
            }
            else
            {
                onAvailable += callback;
            }
        }

        // The game's part.
        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs;

        public static ResourceAvailability availability = new ResourceAvailability();

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(b => b.name == bodyName);

        // The game's part: the catalog takes the loaded bodies and becomes available.
        public static void Init(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            availability.MakeAvailable();
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos;

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public SkinDefParams skinDefParams;

        // The game's part: showing the skin applies its base skins, then its own mesh
        // replacements and activations.
        public void Apply()
        {
            // The params' rendererInfos are not applied here, while the game sets them on the
            // model's CharacterModel.
            foreach (var baseSkin in baseSkins)
            {
                baseSkin.Apply();
            }
            // Each replaced renderer must be a SkinnedMeshRenderer here, while the game also swaps
            // the mesh of a MeshRenderer through its MeshFilter.
            foreach (var replacement in skinDefParams.meshReplacements)
            {
                ((SkinnedMeshRenderer)replacement.renderer).sharedMesh = replacement.mesh;
            }
            foreach (var activation in skinDefParams.gameObjectActivations)
            {
                activation.gameObject.SetActive(activation.shouldActivate);
            }
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public GameObjectActivation[] gameObjectActivations;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct ProjectileGhostReplacement
        {
            public GameObject projectilePrefab;
            public GameObject projectileGhostReplacementPrefab;
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
    }
}

public class DynamicBone : MonoBehaviour
{
    public Transform m_Root;
    public float m_UpdateRate, m_Damping, m_Elasticity, m_Stiffness, m_Inert, m_Radius;
    public Vector3 m_Gravity;
    public List<DynamicBoneCollider> m_Colliders;
}

public class DynamicBoneCollider : MonoBehaviour
{
    public float m_Radius;
}
