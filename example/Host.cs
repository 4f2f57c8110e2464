// The host's part around the plug-in, what BepInEx, the game and Unity do, and no more; the
// tests start the game through it as well.
using PaladinMod;
using PaladinMod.Modules;
using RoR2;
using UnityEngine;
using YharimPaladin;

public static class Host
{
    public static GameObject Model => Prefabs.paladinPrefab.GetComponent<ModelLocator>().modelTransform.gameObject;

    public static SkinDef[] Skins => Model.GetComponent<ModelSkinController>().skins;

    // A new game: its language is set, BepInEx loads Paladin and then the plug-in on its manager
    // object (Awake), Unity calls Start (Paladin registers its effects), and the body catalog
    // takes Paladin's body, or none, and becomes available.
    public static void Start(string language, bool withPaladinBody = true)
    {
        Language.SetCurrentLanguage(language);
        BodyCatalog.availability = new ResourceAvailability();
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<PaladinPlugin>();
        manager.AddComponent<YharimPaladinPlugin>();
        manager.SendMessage("Start");
        BodyCatalog.Init(withPaladinBody ? new[] { Prefabs.paladinPrefab } : new GameObject[0]);
    }

    // Shows the skin on Paladin's body model, then runs a frame.
    public static void Show(SkinDef skin)
    {
        skin.Apply();
        Model.SendMessage("LateUpdate");
    }
}
