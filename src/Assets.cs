/*
 * Loads resources embedded in the assembly under the "ExpressTrainToHell." prefix and turns them
 * into Unity meshes, textures, audio clips and materials. Bytes reads a whole resource. LoadMesh
 * parses a raw binary layout, LoadSound decodes ADPCM or 16-bit PCM into mono floats, and the
 * texture loaders decode PNG data. Meshes and clips are cached by name and rebuilt if the cached
 * Unity object was destroyed. Play and Loop create spatialised AudioSource objects routed to a
 * mixer group that is looked up lazily. Material helpers set each property only when the shader
 * has it, so one routine covers shaders with differing property names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;

namespace ExpressTrainToHell
{
    internal static class Assets
    {
        /// <summary>
        /// An entry whose Mesh was destroyed fails the Unity truthiness check in LoadMesh, so the
        /// mesh is rebuilt.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshes = new();
        static readonly Dictionary<string, AudioClip> sounds = new();
        /// <summary>
        /// Sample rate in Hz for every clip LoadSound creates; all decoded data is treated as mono
        /// at this rate.
        /// </summary>
        const int SoundRate = 24000;

        /// <summary>
        /// Throws FileNotFoundException when no resource has that name. Read may return fewer bytes
        /// than asked, so the loop keeps reading until the buffer is full.
        /// </summary>
        internal static byte[] Bytes(string name)
        {
            using Stream s = typeof(Assets).Assembly.GetManifestResourceStream("ExpressTrainToHell." + name)
                ?? throw new FileNotFoundException("Embedded asset missing: " + name);
            byte[] data = new byte[s.Length];
            for (int o = 0; o < data.Length;) o += s.Read(data, o, data.Length - o);
            return data;
        }

        /// <summary>
        /// Layout: vertex count and index count as 32-bit ints, then positions (12 bytes each),
        /// normals (12), UVs (8) and indices (4), in BitConverter's byte order.
        /// </summary>
        internal static Mesh LoadMesh(string name)
        {
            if (meshes.TryGetValue(name, out Mesh cached) && cached) return cached;
            byte[] raw = Bytes(name + ".mesh");
            int verts = BitConverter.ToInt32(raw, 0), tris = BitConverter.ToInt32(raw, 4);
            // Example: 3 vertices and 3 indices take 8 + 36 + 36 + 24 + 12 = 116 bytes.
            int o = 8;
            Vector3[] v = new Vector3[verts], n = new Vector3[verts];
            Vector2[] uv = new Vector2[verts];
            int[] t = new int[tris];
            for (int i = 0; i < verts; i++, o += 12) v[i] = new Vector3(F(raw, o), F(raw, o + 4), F(raw, o + 8));
            for (int i = 0; i < verts; i++, o += 12) n[i] = new Vector3(F(raw, o), F(raw, o + 4), F(raw, o + 8));
            for (int i = 0; i < verts; i++, o += 8) uv[i] = new Vector2(F(raw, o), F(raw, o + 4));
            for (int i = 0; i < tris; i++, o += 4) t[i] = BitConverter.ToInt32(raw, o);
            Mesh m = new Mesh { name = name };
            // Large meshes switch to 32-bit indices so indices beyond the 16-bit range stay valid.
            if (verts > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Triangles are assigned after the vertices because Unity checks indices against the
            // current vertex count.
            m.vertices = v; m.normals = n; m.uv = uv; m.triangles = t;
            m.RecalculateBounds();
            return meshes[name] = m;
        }

        static float F(byte[] b, int o) => BitConverter.ToSingle(b, o);

        /// <summary>
        /// Not cached: each call makes a new texture. LoadImage resizes the 2x2 placeholder to the
        /// PNG's size.
        /// </summary>
        internal static Texture2D LoadTexture(string name)
        {
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Repeat };
            ImageConversion.LoadImage(tex, Bytes(name + ".png"));
            return tex;
        }

        /// <summary>
        /// Like LoadTexture, but the pixels are compressed and the CPU copy is released, so they
        /// cannot be read back afterwards. linear selects linear rather than sRGB sampling.
        /// </summary>
        internal static Texture2D LoadCompressed(string name, bool linear = false)
        {
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
                { name = name, wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            ImageConversion.LoadImage(tex, Bytes(name + ".png"));
            tex.Compress(true);
            // With updateMipmaps false, Apply keeps the mip data that already exists.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return tex;
        }

        /// <summary>
        /// Changes mat in place and returns it for chaining. Each known name for normal map,
        /// strength and smoothness is tried.
        /// </summary>
        internal static Material Metal(Material mat, Texture2D normal, float metallic, float smoothness)
        {
            foreach (string p in new[] { "_NormalTexture", "_BumpMap" })
                if (mat.HasProperty(p)) mat.SetTexture(p, normal);
            foreach (string p in new[] { "_NormalStrength", "_BumpScale" })
                if (mat.HasProperty(p)) mat.SetFloat(p, 1f);
            // Turns the normal-map variant back on, since MakeMaterial turns it off.
            mat.EnableKeyword("_NORMALMAP");
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
            foreach (string p in new[] { "_Smoothness", "_Glossiness" })
                if (mat.HasProperty(p)) mat.SetFloat(p, smoothness);
            return mat;
        }

        /// <summary>
        /// Albedo is black and reflectance is zero, so the visible colour comes only from the
        /// palette used as emission. With strength 2 the emission colour is (2,2,2,2).
        /// </summary>
        internal static Material GlowingPalette(Material baseMat, string name, Texture2D palette, float strength)
        {
            Material m = MakeMaterial(baseMat, name, palette, smoothness: 0.15f);
            foreach (string p in new[] { "_EmissionTexture", "_EmissionMap" })
                if (m.HasProperty(p)) m.SetTexture(p, palette);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white * strength);
            foreach (string p in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
                if (m.HasProperty(p)) m.SetColor(p, new Color(0f, 0f, 0f, 1f));
            foreach (string p in new[] { "_Smoothness", "_Glossiness", "_Metallic", "_FresnelAmount" })
                if (m.HasProperty(p)) m.SetFloat(p, 0f);
            m.EnableKeyword("_EMISSION");
            // Lets the emission contribute to realtime global illumination.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            return m;
        }

        /// <summary>
        /// Point filtering and no mipmaps keep each palette texel's colour exact instead of
        /// blending it with its neighbours.
        /// </summary>
        internal static Texture2D LoadPalette(string name)
        {
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false)
                { name = name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
            ImageConversion.LoadImage(tex, Bytes(name + ".png"));
            return tex;
        }

        /// <summary>
        /// Prefers an .adpcm resource and falls back to .pcm. If neither exists, Bytes throws.
        /// </summary>
        internal static AudioClip LoadSound(string name)
        {
            if (sounds.TryGetValue(name, out AudioClip cached) && cached) return cached;
            float[] s;
            if (Has(name + ".adpcm")) s = Adpcm(Bytes(name + ".adpcm"));
            else
            {
                byte[] raw = Bytes(name + ".pcm");
                s = new float[raw.Length / 2];
                // Signed 16-bit samples are scaled into [-1, 1): -32768 gives -1 and 16384 gives
                // 0.5. A trailing odd byte is dropped by the integer division.
                for (int i = 0; i < s.Length; i++) s[i] = BitConverter.ToInt16(raw, i * 2) / 32768f;
            }
            AudioClip clip = AudioClip.Create(name, s.Length, 1, SoundRate, stream: false);
            clip.SetData(s, 0);
            return sounds[name] = clip;
        }

        /// <summary>
        /// Checks for a resource without opening it, so a missing .adpcm does not throw.
        /// </summary>
        static bool Has(string name) => typeof(Assets).Assembly.GetManifestResourceInfo("ExpressTrainToHell." + name) != null;

        // IMA-ADPCM, 2 samples/byte, low nibble first.
        static readonly int[] AdpcmSteps = { 7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31,
            34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97, 107, 118, 130, 143, 157, 173, 190, 209,
            230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796, 876, 963, 1060,
            1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026,
            4428, 4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899,
            15289, 16818, 18500, 20350, 22385, 24623, 27086, 29794, 32767 };
        /// <summary>
        /// Step-index change for a code's three magnitude bits: codes 0-3 shrink the step and 4-7
        /// grow it.
        /// </summary>
        static readonly int[] AdpcmIndex = { -1, -1, -1, -1, 2, 4, 6, 8 };

        /// <summary>
        /// Input is a 32-bit sample count followed by packed 4-bit codes; predictor and index start
        /// at zero. Example: code 5 at index 0 (step 7) gives d = 0 + 7 + 1 = 8, so pred becomes 8
        /// and the index becomes 4.
        /// </summary>
        static float[] Adpcm(byte[] b)
        {
            int n = BitConverter.ToInt32(b, 0);
            float[] s = new float[n];
            int pred = 0, idx = 0;
            for (int i = 0; i < n; i++)
            {
                // Sample i is stored in byte 4 + i/2. An even i reads the low nibble and an odd i
                // reads the high nibble.
                int code = (b[4 + (i >> 1)] >> ((i & 1) * 4)) & 15, step = AdpcmSteps[idx], d = step >> 3;
                if ((code & 4) != 0) d += step;
                if ((code & 2) != 0) d += step >> 1;
                if ((code & 1) != 0) d += step >> 2;
                // Bit 8 makes the change negative; the result is clamped to the 16-bit range.
                pred = Mathf.Clamp((code & 8) != 0 ? pred - d : pred + d, -32768, 32767);
                idx = Mathf.Clamp(idx + AdpcmIndex[code & 7], 0, 88);
                s[i] = pred / 32768f;
            }
            return s;
        }

        /// <summary>
        /// The child object sits at the parent's origin, so the sound follows it. The source is
        /// fully 3D, fades linearly from 1.5 to maxDistance and has no doppler.
        /// </summary>
        static AudioSource Source(string label, AudioClip clip, Transform parent, float volume, float maxDistance)
        {
            GameObject g = new GameObject("ExpressTrain " + label + " " + (clip ? clip.name : "?"));
            g.transform.SetParent(parent, false);
            AudioSource src = g.AddComponent<AudioSource>();
            src.clip = clip; src.volume = volume;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            src.outputAudioMixerGroup = Mixer;
            return src;
        }

        internal static void Play(AudioClip clip, Transform follow, float volume = 1f, float maxDistance = 15f)
        {
            // A null or destroyed clip plays nothing and creates no object.
            if (!clip) return;
            AudioSource src = Source("Sound", clip, follow, volume, maxDistance);
            src.Play();
            // Destroys the object 0.2 s after the clip ends, so the clip's tail can finish.
            UnityEngine.Object.Destroy(src.gameObject, clip.length + 0.2f);
        }

        /// <summary>
        /// Returns the source for the caller to own and stop. Even without a clip it creates a
        /// silent looping source. The random start keeps several loops of one clip out of phase.
        /// </summary>
        internal static AudioSource Loop(AudioClip clip, Transform follow, float volume = 1f, float maxDistance = 15f)
        {
            AudioSource src = Source("Loop", clip, follow, volume, maxDistance);
            src.loop = true;
            if (clip)
            {
                src.time = UnityEngine.Random.Range(0f, clip.length);
                src.Play();
            }
            return src;
        }

        private static AudioMixerGroup mixer;
        private static AudioMixerGroup Mixer
        {
            get
            {
                // A null result is not cached, so a later call tries again once AudioManager
                // exists.
                if (mixer || !AudioManager.instance || !AudioManager.instance.SoundMasterGroup) return mixer;
                AudioMixerGroup[] g = AudioManager.instance.SoundMasterGroup.audioMixer.FindMatchingGroups("Sound Effects");
                return mixer = g.Length > 0 ? g[0] : AudioManager.instance.SoundMasterGroup;
            }
        }

        /// <summary>
        /// Copies baseMat, or uses the Standard shader, and resets the copy to plain diffuse:
        /// albedo set, other maps cleared with their keywords off, white tint, no metal, black
        /// emission, unit tiling and zero offset. Only smoothness comes from the caller.
        /// </summary>
        internal static Material MakeMaterial(Material baseMat, string name, Texture2D albedo, float smoothness = 0.15f)
        {
            Material m = baseMat ? new Material(baseMat) : new Material(Shader.Find("Standard"));
            m.name = name;
            foreach (string p in new[] { "_BaseTexture", "_MainTex", "_BaseMap", "_AlbedoTexture" })
                if (m.HasProperty(p)) m.SetTexture(p, albedo);
            foreach (string p in new[] { "_NormalTexture", "_BumpMap" })
                if (m.HasProperty(p)) m.SetTexture(p, null);
            foreach (string p in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
                if (m.HasProperty(p)) m.SetColor(p, Color.white);
            foreach (string p in new[] { "_MetallicTexture", "_SmoothnessTexture", "_MetallicGlossMap", "_SpecGlossMap" })
                if (m.HasProperty(p)) m.SetTexture(p, null);
            m.DisableKeyword("_METALLICGLOSSMAP");
            m.DisableKeyword("_SPECGLOSSMAP");
            m.DisableKeyword("_NORMALMAP");
            if (m.HasProperty("_SmoothnessTextureChannel")) m.SetFloat("_SmoothnessTextureChannel", 0f);
            if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 1f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            foreach (string p in new[] { "_Smoothness", "_Glossiness" })
                if (m.HasProperty(p)) m.SetFloat(p, smoothness);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_FresnelAmount")) m.SetFloat("_FresnelAmount", 0f);
            if (m.HasProperty("_EmissionTexture")) m.SetTexture("_EmissionTexture", null);
            if (m.HasProperty("_TilingX")) { m.SetFloat("_TilingX", 1f); m.SetFloat("_TilingY", 1f); }
            if (m.HasProperty("_OffsetX")) { m.SetFloat("_OffsetX", 0f); m.SetFloat("_OffsetY", 0f); }
            return m;
        }
    }
}
