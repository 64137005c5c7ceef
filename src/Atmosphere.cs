/*
 * Builds a global HDRP volume whose fog override depends on the current moon: volumetric fog on
 * March and fog switched off on Rend, with nothing built on other moons. Clear destroys the object
 * and profile made by the previous Apply.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SolraTia;

internal static class Atmosphere
{
    private static GameObject? s_obj;
    private static VolumeProfile? s_profile;

    internal static void Apply()
    {
        // Clearing first means repeated calls never stack a second fog volume.
        Clear();

        string moon = Content.Moon;
        if (moon != "March" && moon != "Rend") return;

        s_obj = new GameObject("SolraTia Fog");
        // The new volume takes the layer of the first global volume found; if none is global, it
        // keeps the default layer.
        foreach (Volume v in Object.FindObjectsOfType<Volume>()) if (v.isGlobal)
        {
            s_obj.layer = v.gameObject.layer;
            break;
        }
        Volume volume = s_obj.AddComponent<Volume>();
        volume.isGlobal = true;
        volume.priority = 10000f;
        volume.weight = 1f;
        s_profile = ScriptableObject.CreateInstance<VolumeProfile>();
        volume.sharedProfile = s_profile;

        Fog fog = s_profile.Add<Fog>(true);
        // On Rend this override turns fog off, and the March-only settings below are skipped.
        fog.enabled.Override(moon == "March");
        if (moon == "March")
        {
            fog.enableVolumetricFog.Override(true);
            fog.meanFreePath.Override(20f);
            // With base and maximum height at 10000 and 10001, the height falloff starts far above
            // the level, so density near the ground follows the 20 m mean free path.
            fog.baseHeight.Override(10000f);
            fog.maximumHeight.Override(10001f);
        }
    }

    internal static void Clear()
    {
        if (s_obj != null) Object.Destroy(s_obj);
        // A profile made with CreateInstance is not owned by the GameObject, so it is destroyed
        // separately.
        if (s_profile != null) Object.Destroy(s_profile);
        s_obj = null;
        s_profile = null;
    }
}
