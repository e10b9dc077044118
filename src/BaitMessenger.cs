/*
 * Shows bait status text on the local client only, after localizing it: in the HUD's top-left or
 * centre, or as floating in-world text. The in-world path calls DamageText's AddInworldText
 * through reflection, looked up once and cached. It falls back to DamageText.ShowText when that
 * method is missing and skips text beyond DamageText's maximum distance from the main camera.
 */
using System.Reflection;
using UnityEngine;

namespace CreatureBait
{
    /// <summary>Local HUD messages for bait lure state (client-only).</summary>
    internal static class BaitMessenger
    {
        private static MethodInfo _addInworld;
        private static bool _addInworldResolved;

        private static MethodInfo AddInworldMethod()
        {
            if (!_addInworldResolved)
            {
                // Marked resolved before the lookup, so a failed lookup caches null and is not
                // repeated.
                _addInworldResolved = true;
                _addInworld = typeof(DamageText).GetMethod(
                    "AddInworldText",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            return _addInworld;
        }

        public static void ShowLocal(Vector3 pos, string text, BaitMessageType type)
        {
            // The None type or empty text shows nothing, whatever caller asked.
            if (type == BaitMessageType.None || string.IsNullOrEmpty(text)) return;
            if (Localization.instance != null)
                text = Localization.instance.Localize(text);

            switch (type)
            {
                case BaitMessageType.TopLeft:
                    if (MessageHud.instance != null)
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
                    break;
                case BaitMessageType.Center:
                    if (MessageHud.instance != null)
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
                    break;
                case BaitMessageType.InWorld:
                    ShowInWorldLocal(pos, text);
                    break;
            }
        }

        private static void ShowInWorldLocal(Vector3 pos, string text)
        {
            DamageText dt = DamageText.instance;
            if (dt == null) return;

            // Without a main camera, distance stays 0 and no range check is made.
            float distance = 0f;
            Camera cam = Camera.main;
            if (cam != null)
            {
                distance = Vector3.Distance(cam.transform.position, pos);
                if (distance > dt.m_maxTextDistance) return;
            }

            // Add the text locally through DamageText.AddInworldText when available;
            // otherwise fall back to DamageText.ShowText.
            MethodInfo inner = AddInworldMethod();
            if (inner == null)
            {
                dt.ShowText(DamageText.TextType.Normal, pos, text, false);
                return;
            }
            // Arguments must match the method's parameters in order (type, position, distance,
            // text, flag), or Invoke throws.
            inner.Invoke(dt, new object[] { DamageText.TextType.Normal, pos, distance, text, false });
        }
    }
}
