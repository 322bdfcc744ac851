using UnityEngine;

namespace ExpressTrainToHell;

// Particle materials for the effects.
//
// Each material is built the first time something needs it and then kept, so nothing has to
// be built twice.
internal static class EffectMaterials
{
    /// <summary>
    /// Cache keyed by texture name. A cached material that Unity has destroyed fails the
    /// `&amp;&amp; m` test below and is rebuilt.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Material> mats = new();

    // The texture slots REPO's particle materials use.
    static readonly string[] TexProps = { "_MainTex", "_BaseMap", "_BaseTexture", "_AlbedoTexture" };
    /// <summary>
    /// The search runs once. templateTried stops it from repeating even when it found nothing and
    /// template stayed null.
    /// </summary>
    static Material template;
    static bool templateTried;

    static bool HasTex(Material m)
    {
        foreach (var c in TexProps)
            if (m.HasProperty(c)) return true;

        return false;
    }

    static Material Template
    {
        get
        {
            // After the first search this returns the stored result, null included.
            if (templateTried) return template;
            templateTried = true;

            // The weapons' own bullet and flash materials, which are already loaded because
            // the guns are in the vanilla item list. A usable material sits on a
            // ParticleSystemRenderer and has a texture.
            var cands = new System.Collections.Generic.List<Material>();

            foreach (var gun in new[] {
                "Items/Item Gun Laser", "Items/Item Gun Handgun", "Items/Item Gun Shotgun",
                "Items/Item Melee Stun Baton" })
            {
                var g = Resources.Load<GameObject>(gun);
                if (!g) continue;

                var ig = g.GetComponent<ItemGun>();
                var roots = new System.Collections.Generic.List<GameObject>{ g };
                // The muzzle flash and bullet are separate prefabs rather than children, so they
                // are searched as extra roots. The baton has no ItemGun, so only the prefab itself
                // is searched.
                if (ig && ig.muzzleFlashPrefab) roots.Add(ig.muzzleFlashPrefab);
                if (ig && ig.bulletPrefab)      roots.Add(ig.bulletPrefab);

                foreach (var root in roots)
                    foreach (var r in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        var m = r.sharedMaterial;
                        // A material shared by several renderers is added once. Unsupported
                        // shaders and untextured materials are skipped.
                        if (m && m.shader && m.shader.isSupported && HasTex(m) && !cands.Contains(m))
                            cands.Add(m);
                    }
            }

            if (cands.Count == 0)
            {
                Plugin.Log.LogWarning("No REPO particle material found, building one.");
                // Null makes GetEffectMaterial fall back to a plain shader. templateTried is
                // already set, so this warning is logged once.
                return null;
            }

            // Prefer an unlit, additive one.
            cands.Sort((a, b) => ScoreBlendMode(b).CompareTo(ScoreBlendMode(a)));
            // After the descending sort this is the highest score. List.Sort is not stable, so the
            // order among equal scores is unspecified.
            template = cands[0];

            Plugin.Log.LogDebug("Effects draw with REPO's \"" + template.name + "\" (shader "
                                + template.shader.name + ").");
            return template;
        }
    }

    // A material for a texture, tinted by the particle colour.
    internal static Material GetEffectMaterial(string tex)
    {
        if (mats.TryGetValue(tex, out var m) && m) return m;

        var img = Assets.LoadTexture(tex);

        // A copy of the game's own particle material, with our texture in it.
        if (Template)
        {
            var mat = new Material(Template) { name = "LobCorp FX " + tex };

            // The scale and offset are reset because the template may show only part of its own
            // texture.
            foreach (var c in TexProps)
                if (mat.HasProperty(c))
                {
                    mat.SetTexture(c, img);
                    mat.SetTextureScale(c, Vector2.one);
                    mat.SetTextureOffset(c, Vector2.zero);
                }

            // Every colour property except emission becomes a grey of its brightest channel,
            // so the particle colour decides the tint.
            var sh = mat.shader;
            for (var i = 0; i < sh.GetPropertyCount(); i++)
                if (sh.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color)
                {
                    var p = sh.GetPropertyName(i);
                    if (p.Contains("Emission")) continue;       // turned off below

                    var current = mat.GetColor(p);
                    // For example (0.2, 0.8, 0.5, 0.6) becomes (0.8, 0.8, 0.8, 0.6).
                    var k = Mathf.Max(current.r, Mathf.Max(current.g, current.b));
                    mat.SetColor(p, new Color(k, k, k, current.a));     // the alpha is kept
                }

            // The whole texture, not one cell of a sheet.
            if (mat.HasProperty("_TilingX"))  { mat.SetFloat("_TilingX", 1f);  mat.SetFloat("_TilingY", 1f); }
            if (mat.HasProperty("_OffsetX"))  { mat.SetFloat("_OffsetX", 0f);  mat.SetFloat("_OffsetY", 0f); }

            if (mat.HasProperty("_EmissionColor"))  mat.SetColor("_EmissionColor", Color.black);
            if (mat.HasProperty("_EmissionMap"))    mat.SetTexture("_EmissionMap", null);
            // The keyword is cleared even when the emission properties are absent.
            mat.DisableKeyword("_EMISSION");

            return mats[tex] = mat;
        }

        // No template: a plain additive particle material.
        var alt = new Material(Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default"))
                  { name = "LobCorp FX " + tex, mainTexture = img };
        // Only shaders with a _Mode property take these blend settings. With other shaders only
        // the texture and render queue apply.
        if (alt.HasProperty("_Mode"))
        {
            alt.SetFloat("_Mode", 4f); alt.SetFloat("_SrcBlend", 5f); alt.SetFloat("_DstBlend", 1f);
            alt.SetFloat("_ZWrite", 0f); alt.EnableKeyword("_ALPHABLEND_ON"); alt.SetOverrideTag("RenderType", "Transparent");
        }
        // 3100 is past Unity's Transparent queue of 3000, so effects draw after ordinary
        // transparent geometry.
        alt.renderQueue = 3100;
        return mats[tex] = alt;
    }

    // Unlit and additive score higher; a surface (lit) shader scores lower.
    internal static int ScoreBlendMode(Material m)
    {
        // Scores range from -4 to 6. Unlit with _DstBlend 1 scores 6, and a Surface shader with
        // _DstBlend 1 scores -2.
        var s = 0;
        if (m.shader.name.Contains("Unlit")) s += 4;
        if (m.HasProperty("_DstBlend") && Mathf.Approximately(m.GetFloat("_DstBlend"), 1f)) s += 2;
        if (m.shader.name.Contains("Surface")) s -= 4;
        return s;
    }
}
