/*
 * Builds and registers one bait item for each trophy in TrophyCatalog. Each bait starts as a clone
 * of the trophy prefab made through Jotunn's PrefabManager. The clone gets a rich-text name
 * coloured by biome, a new description and item type, and a copy of its icon blended with an
 * embedded overlay tinted in the same colour. Three static dictionaries record each successful
 * registration, so later EnsureRegistered calls skip trophies already done and retry only failed
 * or newly catalogued ones. The same dictionaries answer the lookups that map a dropped bait back
 * to its trophy. The overlay is read lazily, once, when the first icon is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Managers;
using Jotunn.Entities;
using UnityEngine;

namespace CreatureBait
{
    /// <summary>
    /// Clones each trophy prefab into a Bait item (item-only — no recipe) with a
    /// biome-coloured name and an icon tinted by the embedded bait overlay.
    /// </summary>
    internal static class BaitItems
    {
        /// <summary>
        /// Prefix placed before the trophy token by MakeBaitPrefabName, shared by every generated
        /// bait prefab name.
        /// </summary>
        internal const string PrefabPrefix = "CreatureBait_";
        /// <summary>
        /// Manifest resource name of the overlay blob. EnsureOverlayLoaded parses it as two 32-bit
        /// integers (width, height) followed by width*height RGBA byte quadruples.
        /// </summary>
        private const string OverlayResource = "CreatureBait.bait_overlay.bytes";

        /// <summary>
        /// True only for names recorded after a successful registration, so a name with the right
        /// prefix is not enough; null or empty returns false before any lookup.
        /// </summary>
        public static bool IsBaitPrefab(string prefabName) =>
            !string.IsNullOrEmpty(prefabName) && _trophyByBait.ContainsKey(prefabName);


        /// <summary>
        /// Example: "TrophyNeck" becomes "CreatureBait_NeckBait", and the prefix test ignores case.
        /// A name that is exactly "Trophy" fails the length check and gives
        /// "CreatureBait_TrophyBait"; null gives "CreatureBait_Bait".
        /// </summary>
        internal static string MakeBaitPrefabName(string trophyName)
        {
            string token = trophyName ?? string.Empty;
            if (token.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase) &&
                token.Length > "Trophy".Length)
            {
                token = token.Substring("Trophy".Length);
            }
            return PrefabPrefix + token + "Bait";
        }

        /// <summary>Trophy name for a registered bait prefab (e.g., "TrophyNeck").</summary>
        public static bool TryGetTrophyForBait(string baitPrefabName, out string trophyName) =>
            _trophyByBait.TryGetValue(baitPrefabName ?? string.Empty, out trophyName);

        /// <summary>Registered bait ItemDrop by trophy name, if any.</summary>
        public static bool TryGetBaitItemDrop(string trophyName, out ItemDrop itemDrop) =>
            _itemDropByTrophy.TryGetValue(trophyName ?? string.Empty, out itemDrop);

        /// <summary>
        /// Does nothing until ZNetScene exists and builds the catalog on demand. Any per-trophy
        /// failure (missing prefab or ItemDrop, clone or registration exception) skips that trophy
        /// without recording it, so a later call tries it again.
        /// </summary>
        public static void EnsureRegistered(string trigger = null)
        {
            if (ZNetScene.instance == null) return;
            if (!TrophyCatalog.IsReady) TrophyCatalog.Build();

            int added = 0;
            foreach (string trophyName in TrophyCatalog.AllTrophyNames())
            {
                // Trophies already mapped are skipped, so repeated calls only add baits for new or
                // previously failed trophies.
                if (_baitByTrophy.ContainsKey(trophyName)) continue;
                if (!TrophyCatalog.TryGetTrophyPrefab(trophyName, out GameObject trophyPrefab) || trophyPrefab == null) continue;

                ItemDrop trophyDrop = trophyPrefab.GetComponent<ItemDrop>();
                // The trophy's shared item data supplies the display name below, so a trophy
                // without it gets no bait.
                if (trophyDrop == null || trophyDrop.m_itemData == null || trophyDrop.m_itemData.m_shared == null) continue;

                string baitName = MakeBaitPrefabName(trophyName);
                GameObject baitClone;
                // A clone exception is logged and the trophy is left unrecorded, making it
                // eligible for retry.
                try { baitClone = PrefabManager.Instance.CreateClonedPrefab(baitName, trophyPrefab); }
                catch (Exception ex)
                {
                    CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Failed to clone Bait prefab for {trophyName}: {ex.Message}");
                    continue;
                }
                if (baitClone == null) continue;

                ItemDrop baitDrop = baitClone.GetComponent<ItemDrop>();
                // Every following edit writes into the clone's shared item data, so a clone
                // without it is abandoned.
                if (baitDrop == null || baitDrop.m_itemData == null || baitDrop.m_itemData.m_shared == null) continue;

                // One biome value drives both the name colour and the icon tint, so the two always
                // match.
                Heightmap.Biome biome = TrophyCatalog.GetEffectiveBiome(trophyName);

                // The display name is the trophy's localized name with "Trophy" turned into
                // "Bait". The description prefers the catalog's creature name and falls back to
                // that same bait name.
                string plainName = BaitNaming.MakeBaitNameLocalized(trophyDrop.m_itemData.m_shared.m_name);
                string creatureName = TrophyCatalog.TryGetCreatureName(trophyName, out string cn) ? cn : plainName;
                baitDrop.m_itemData.m_shared.m_name = Colorize(plainName, biome);
                baitDrop.m_itemData.m_shared.m_description = $"Drop in the wild to attract {creatureName}.";
                // Every bait becomes a Misc item, whatever type its trophy had.
                baitDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;

                // Tint the icon: biome colour applied through the bait overlay.
                ApplyBaitIcon(baitDrop, biome);

                try
                {
                    // The clone goes into Jotunn's item list with no recipe and into the current
                    // ObjectDB. A failure in either step skips the bookkeeping below.
                    ItemManager.Instance.AddItem(new CustomItem(baitClone, false));
                    ItemManager.Instance.RegisterItemInObjectDB(baitClone);
                }
                catch (Exception ex)
                {
                    CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Failed to register Bait item for {trophyName}: {ex.Message}");
                    continue;
                }

                // The three maps are written only after registration succeeds, so IsBaitPrefab,
                // TryGetTrophyForBait and TryGetBaitItemDrop see only fully built baits.
                _trophyByBait[baitName] = trophyName;
                _baitByTrophy[trophyName] = baitName;
                _itemDropByTrophy[trophyName] = baitDrop;
                added++;
            }


            // Logs only when this pass added something; the total counts every bait registered so
            // far.
            if (added > 0)
                CreatureBaitPlugin.Log?.LogInfo($"[CreatureBait] Registered {added} Bait item(s); {_baitByTrophy.Count} total.");
        }

        /// <summary>
        /// Wraps the name in a Unity rich-text colour tag, e.g. a Swamp bait becomes
        /// &lt;color=#A98B5A&gt;name&lt;/color&gt;.
        /// </summary>
        private static string Colorize(string name, Heightmap.Biome biome) =>
            "<color=" + BiomeColorHex(biome) + ">" + name + "</color>";

        // --- icon tint ---
        private static void ApplyBaitIcon(ItemDrop baitDrop, Heightmap.Biome biome)
        {
            // Only the first icon is processed. With no icon, or when the build returns null, the
            // clone keeps the trophy's icon array unchanged.
            Sprite[] icons = baitDrop.m_itemData.m_shared.m_icons;
            if (icons == null || icons.Length == 0 || icons[0] == null) return;
            Sprite tinted = BuildBaitSprite(icons[0], BiomeColor(biome));
            // On success the icon array is replaced by a single-element array holding the tinted
            // sprite.
            if (tinted != null) baitDrop.m_itemData.m_shared.m_icons = new[] { tinted };
        }

        /// <summary>Blends the biome-tinted overlay from bait_overlay.bytes over the icon where the overlay has alpha.</summary>
        private static Sprite BuildBaitSprite(Sprite src, Color labelColor)
        {
            Texture tex = src.texture;
            if (tex == null) return null;

            // The sprite may be a sub-rectangle of an atlas, so the output is sized to its rect,
            // rounded and at least 1x1. For example, a 64.4 x 63.6 rect gives a 64 x 64 target.
            Rect tr = src.textureRect;
            int width = Mathf.Max(1, Mathf.RoundToInt(tr.width));
            int height = Mathf.Max(1, Mathf.RoundToInt(tr.height));
            RenderTexture rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            // Saved so the finally block can restore whatever render target was active before.
            RenderTexture previous = RenderTexture.active;

            try
            {
                // Scale and offset select the sprite's rect in UV space. For example, a 64x64 rect
                // at (128,0) in a 256x256 atlas gives scale (0.25,0.25) and offset (0.5,0).
                Vector2 scale = new Vector2(tr.width / tex.width, tr.height / tex.height);
                Vector2 offset = new Vector2(tr.x / tex.width, tr.y / tex.height);
                RenderTexture.active = rt;
                // Clears the pooled temporary texture to transparent so no earlier contents show
                // through.
                GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
                Graphics.Blit(tex, rt, scale, offset);

                Texture2D icon = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // Copies from the active render texture, which is rt, so pixels are read from the
                // GPU copy and not from the source asset.
                icon.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                EnsureOverlayLoaded();
                Color[] pixels = icon.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pix = pixels[i];
                    if (_overlayOk)
                    {
                        // Pixels are stored row by row. When sizes differ, overlay coordinates are
                        // scaled nearest-neighbour and clamped; a 32-wide overlay on a 64-wide
                        // icon maps x=63 to 63*32/64=31.
                        int x = i % width;
                        int y = i / width;
                        int ox = _overlayW == width ? x : Mathf.Min(_overlayW - 1, x * _overlayW / width);
                        int oy = _overlayH == height ? y : Mathf.Min(_overlayH - 1, y * _overlayH / height);
                        Color ov = _overlayPixels[oy * _overlayW + ox];
                        float t = ov.a;
                        // Overlay pixels with near-zero alpha leave the icon pixel untouched.
                        if (t > 0.001f)
                        {
                            float tr2 = ov.r * labelColor.r;
                            float tg2 = ov.g * labelColor.g;
                            float tb2 = ov.b * labelColor.b;
                            // This is "over" compositing. The overlay colour times the label
                            // colour is laid over the icon with weight t. Output alpha is t +
                            // a(1-t), and the colours are divided by it so they stay
                            // non-premultiplied.
                            float outA = t + pix.a * (1f - t);
                            if (outA > 0.0001f)
                            {
                                // Worked case: t=0.5 over an opaque pixel gives outA=1 and an even
                                // mix. Over a fully transparent pixel it gives outA=0.5 and
                                // exactly the tinted overlay colour.
                                pix.r = (tr2 * t + pix.r * pix.a * (1f - t)) / outA;
                                pix.g = (tg2 * t + pix.g * pix.a * (1f - t)) / outA;
                                pix.b = (tb2 * t + pix.b * pix.a * (1f - t)) / outA;
                                pix.a = outA;
                            }
                        }
                    }
                    pixels[i] = pix;
                }
                icon.SetPixels(pixels);
                icon.Apply();
                // The new sprite covers the whole new texture, pivots at the centre and keeps the
                // source pixels-per-unit, so it displays at the original scale.
                return Sprite.Create(icon, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            }
            catch (Exception ex)
            {
                // Any failure is logged and null is returned, so ApplyBaitIcon keeps the original
                // icon.
                CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Tinted icon build failed: {ex.Message}");
                return null;
            }
            finally
            {
                // Runs on success and failure alike, restoring the previous target and returning
                // rt to Unity's temporary pool.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // --- biome colour mapping ---
        private static Color BiomeColor(Heightmap.Biome biome)
        {
            string hex = BiomeColorHex(biome);
            // Turns the hex string into a Color for the tint, falling back to white if it does not
            // parse.
            return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;
        }

        private static void EnsureOverlayLoaded()
        {
            // The flag is set before reading, so a load is tried only once per session even if it
            // fails. _overlayOk is set only after the whole blob parses.
            if (_overlayLoaded) return;
            _overlayLoaded = true;
            try
            {
                using (Stream s = typeof(BaitItems).Assembly.GetManifestResourceStream(OverlayResource))
                {
                    // Without the resource, _overlayOk stays false and BuildBaitSprite copies icon
                    // pixels through unchanged.
                    if (s == null)
                    {
                        CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Overlay resource '{OverlayResource}' not found; baits will be tint-only.");
                        return;
                    }
                    byte[] data = new byte[s.Length];
                    int off = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full or the stream ends.
                    while (off < data.Length)
                    {
                        int n = s.Read(data, off, data.Length - off);
                        if (n <= 0) break;
                        off += n;
                    }
                    // Fewer than 8 bytes cannot hold the width/height header.
                    if (data.Length < 8) return;

                    int w = BitConverter.ToInt32(data, 0);
                    int h = BitConverter.ToInt32(data, 4);
                    // Rejects non-positive sizes and blobs too short for width*height four-byte
                    // pixels.
                    if (w <= 0 || h <= 0 || data.Length < 8 + w * h * 4)
                    {
                        CreatureBaitPlugin.Log?.LogWarning("[CreatureBait] Overlay blob malformed; baits will be tint-only.");
                        return;
                    }
                    Color[] px = new Color[w * h];
                    int p = 8;
                    for (int i = 0; i < px.Length; i++)
                    {
                        // Each byte 0..255 is scaled to 0..1, in R, G, B, A order.
                        px[i] = new Color(data[p] / 255f, data[p + 1] / 255f,
                                          data[p + 2] / 255f, data[p + 3] / 255f);
                        p += 4;
                    }
                    _overlayPixels = px;
                    _overlayW = w;
                    _overlayH = h;
                    _overlayOk = true;
                }
            }
            catch (Exception ex)
            {
                CreatureBaitPlugin.Log?.LogWarning($"[CreatureBait] Overlay load error: {ex.Message}; baits will be tint-only.");
            }
        }

        /// <summary>
        /// Meadows shares its colour with every biome not listed, including None and any combined
        /// flag value.
        /// </summary>
        private static string BiomeColorHex(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest:      return "#6FCF6F";
                case Heightmap.Biome.Swamp:            return "#A98B5A";
                case Heightmap.Biome.Mountain:         return "#7FD0FF";
                case Heightmap.Biome.Plains:           return "#E8C33A";
                case Heightmap.Biome.Mistlands:        return "#B06BE0";
                case Heightmap.Biome.AshLands:         return "#FF5A3C";
                case Heightmap.Biome.DeepNorth:        return "#BFEFFF";
                case Heightmap.Biome.Ocean:            return "#3F8FE0";
                case Heightmap.Biome.Meadows:          return "#CBE86A";
                default:                               return "#CBE86A";
            }
        }

        /// <summary>
        /// Maps bait prefab name to trophy name, the reverse of _baitByTrophy; it answers
        /// IsBaitPrefab and TryGetTrophyForBait.
        /// </summary>
        private static readonly Dictionary<string, string> _trophyByBait = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> _baitByTrophy = new Dictionary<string, string>();
        /// <summary>
        /// Holds the ItemDrop of each registered clone, keyed by trophy name, for
        /// TryGetBaitItemDrop.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop> _itemDropByTrophy = new Dictionary<string, ItemDrop>();

        /// <summary>
        /// _overlayLoaded means a load was attempted; _overlayOk means the parse succeeded and the
        /// fields below are filled.
        /// </summary>
        private static bool _overlayLoaded;
        private static bool _overlayOk;

        // Alpha mask loaded from the embedded overlay resource.
        private static Color[] _overlayPixels;
        /// <summary>
        /// Overlay size in pixels, meaningful only while _overlayOk is true.
        /// </summary>
        private static int _overlayW;
        private static int _overlayH;
    }
}
