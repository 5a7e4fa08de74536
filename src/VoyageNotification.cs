/*
 * Shows voyage notices through the game's notification UI and enlarges the notice's parchment
 * while the notice is open. Show passes the message to the game, then gets a NotificationScaler,
 * attaching one to the UI object the first time, and tells it to enlarge the parchment. A Harmony
 * prefix on every ShowNotification call restores the parchment first, so each notice starts from
 * normal size. The scaler then watches the UI root each frame and puts the scale back once the
 * notice has been visible and hides again.
 */
using System;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace VoyageRecorder
{
    internal static class VoyageNotification
    {
        private const float DurationSeconds = 5.5f;
        private const float ParchmentScaleMultiplier = 1.5f;
        /// <summary>
        /// Read by reflection; if the field is not found this is null, so GetScaler always returns
        /// null and notices show at normal size.
        /// </summary>
        private static readonly FieldInfo UiField = AccessTools.Field(typeof(NotificationUi), "UI");

        internal static void Show(string message, float duration = DurationSeconds)
        {
            NotificationUi ui = NotificationUi.instance;
            if (ui == null) return;

            // ShowNotification runs the reset prefix first, so any earlier enlargement is undone
            // before ApplyScaled captures the native scale again.
            ui.ShowNotification(message, duration);
            NotificationScaler scaler = GetScaler(ui);
            scaler?.ApplyScaled();
        }

        internal static void ResetBeforeAnyNotification(NotificationUi ui)
        {
            if (ui == null) return;
            NotificationScaler scaler = ui.GetComponent<NotificationScaler>();
            if (scaler != null) scaler.Restore();
        }

        private static NotificationScaler GetScaler(NotificationUi ui)
        {
            if (ui == null || UiField == null) return null;

            // At most one scaler is added per UI object; later calls reuse it.
            NotificationScaler scaler = ui.GetComponent<NotificationScaler>();
            if (scaler != null) return scaler;

            GameObject uiRoot = UiField.GetValue(ui) as GameObject;
            Transform parchment = uiRoot?.transform.Find("notification UI");
            // If the root or its "notification UI" child is missing, no scaler is created and the
            // notice shows unscaled.
            if (uiRoot == null || parchment == null) return null;

            scaler = ui.gameObject.AddComponent<NotificationScaler>();
            scaler.Init(uiRoot, parchment);
            return scaler;
        }

        [HarmonyPatch(typeof(NotificationUi), "ShowNotification", new Type[] { typeof(string), typeof(float) })]
        private static class NotificationResetPatch
        {
            // Runs after other prefixes on the same method.
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(NotificationUi __instance)
            {
                ResetBeforeAnyNotification(__instance);
            }
        }

        private sealed class NotificationScaler : MonoBehaviour
        {
            private GameObject root;
            private Transform parchment;
            private Vector3 nativeScale;
            private bool scaled;
            private bool seenActive;

            internal void Init(GameObject uiRoot, Transform parchmentTransform)
            {
                root = uiRoot;
                parchment = parchmentTransform;
                nativeScale = parchmentTransform.localScale;
            }

            internal void ApplyScaled()
            {
                if (parchment == null) return;
                // Capturing only when not already scaled keeps repeated calls from compounding: a
                // native scale of (1, 1, 1) always becomes (1.5, 1.5, 1), never (2.25, 2.25, 1).
                if (!scaled) nativeScale = parchment.localScale;
                parchment.localScale = new Vector3(
                    nativeScale.x * ParchmentScaleMultiplier,
                    nativeScale.y * ParchmentScaleMultiplier,
                    nativeScale.z);
                scaled = true;
                // If the root is still inactive here, LateUpdate waits until it has been seen
                // active before it restores.
                seenActive = root != null && root.activeInHierarchy;
            }

            internal void Restore()
            {
                if (!scaled || parchment == null) return;
                parchment.localScale = nativeScale;
                scaled = false;
                seenActive = false;
            }

            private void LateUpdate()
            {
                if (!scaled || root == null) return;
                if (root.activeInHierarchy)
                {
                    seenActive = true;
                    return;
                }
                // Restores only after the root was active and then went inactive, so a notice that
                // has not appeared yet keeps its enlargement.
                if (seenActive) Restore();
            }
        }
    }
}
