// Starts the game around the plug-in and prints what it shows of the Yharim skin. The argument
// is the game's language (en by default); the plug-in reads
// BepInEx/config/com.talterix.YharimPaladin.cfg under the current folder.
using System;
using System.Globalization;
using System.Linq;
using PaladinMod.Modules;
using RoR2;
using UnityEngine;
using YharimPaladin;

// Returns only after the body catalog has become available, so any work queued on that
// availability has already run by the next line.
Host.Start(args.Length > 0 ? args[0] : "en");
Console.WriteLine("Paladin's skins: " + string.Join(", ", Host.Skins.Select(s => s.name)));
var yharim = Host.Skins.FirstOrDefault(s => s.name == "YharimPaladin");
// The Object conversion gives false for null, so the program stops quietly after the skin list
// when no skin has that name.
if (!yharim)
{
    return;
}
// GetString looks in the current language, then in English, and prints the token itself when
// neither has it.
Console.WriteLine($"Name ({Language.currentLanguage.name}): {Language.GetString(yharim.nameToken)}");
foreach (var replacement in yharim.skinDefParams.meshReplacements)
{
    Console.WriteLine($"{replacement.renderer.name} -> {replacement.mesh.name}, {replacement.mesh.vertexCount} vertices");
}
// True when any activation switches its object off; the default skin's only activation switches
// the cape on.
Console.WriteLine("Cape hidden: " + yharim.skinDefParams.gameObjectActivations.Any(a => !a.shouldActivate));

var info = Effects.GetSkinInfo(yharim.nameToken);
Console.WriteLine($"Effects: passive {info.passiveEffectType}, swing {info.swingEffect.name}, eye trail {Rgb(info.eyeTrailColor)}, beam {Rgb(info.swordBeamProjectileColor)}");
foreach (var ghost in yharim.skinDefParams.projectileGhostReplacements)
{
    var material = ghost.projectileGhostReplacementPrefab.GetComponent<Renderer>().sharedMaterials[0];
    Console.WriteLine($"Ghost of {ghost.projectilePrefab.name}: {ghost.projectileGhostReplacementPrefab.name}, tint {Rgb(material.GetColor("_TintColor"))}");
}

// The Yharim skin is shown first, then the first skin in the list, so the rig is printed in both
// states.
foreach (var skin in new[] { yharim, Host.Skins[0] })
{
    Host.Show(skin);
    var rig = Host.Model.GetComponent<YharimHairRig>();
    var sway = rig.dynamicBone ? (rig.dynamicBone.enabled ? "on" : "off") : "none";
    Console.WriteLine($"Showing {skin.name}: {rig.smr.bones.Length} bones, DynamicBone {sway}");
}

// The invariant culture keeps a dot as the decimal mark whatever the machine's locale.
static string Rgb(Color c) => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", c.r, c.g, c.b);
