/*
 * Draws the mod's status text on the HUD and a records poster in the ship, and reshapes the native
 * chat box and quota monitors while the mode is active. When the mode ends or the component is
 * destroyed, it restores their saved layouts. Frame runs from Update, with FrameGate allowing it
 * at most once per frame and every 0.1 seconds. It builds the text lazily from a native control
 * tip, hides it while menus are open or the native HUD is hidden, and writes lines taken from
 * Arena and Director. Two patches hide the text immediately on pause or HUD hide, instead of at
 * the next refresh. InventoryTransferScope keeps a stack of player ids, each entered with a
 * disposable exit.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System;
using GameNetcodeStuff;

namespace TheFinalQuota;

/// <summary>
/// Grants at most one take per frame, and none until the interval has passed since the last grant.
/// </summary>
public sealed class FrameGate
{
    private int lastFrame = -1;
    private double next;
    public bool TryTake(int frame, double now, double interval)
    {
        // The 1e-7 slack lets a call landing on next despite rounding through. Example: a grant at
        // 1.0 with interval 0.1 sets next to 1.1, so a later frame at 1.09 is refused and one at
        // 1.1 is granted.
        if (frame == lastFrame || now + 1e-7 < next) return false;
        lastFrame = frame; next = now + interval; return true;
    }
    /// <summary>
    /// After Reset the next call is granted at once.
    /// </summary>
    public void Reset() { lastFrame = -1; next = 0; }
}

public sealed class QuotaHud : MonoBehaviour
{
    public static QuotaHud Instance { get; private set; }
    private TextMeshPro poster;
    private TextMeshProUGUI hudText;
    private float nextPoster;
    private HUDManager layoutHud;
    private RectTransform chatFrame;
    private Vector2 chatSize, chatPosition, frameSize, framePosition;
    private float chatHeight;
    private TextOverflowModes chatOverflow;
    /// <summary>
    /// Original layout of each monitor label, saved the first time it is changed so RestoreMonitors
    /// can write it back.
    /// </summary>
    private readonly Dictionary<TextMeshProUGUI, MonitorLayout> monitors = new();
    private readonly FrameGate refresh = new();
    private sealed class MonitorLayout
    {
        public float Size, Min, Max; public bool Auto, Wrap; public TextAlignmentOptions Align; public string Text;
    }
    /// <summary>
    /// Private field read by reflection. The lookup may yield null, which is why it is read with ?.
    /// below.
    /// </summary>
    private static readonly FieldInfo nativeHidden = AccessTools.Field(typeof(HUDManager), "hudHidden");
    private void Awake() { Instance = this; }
    private void HideImmediately() { if (hudText != null) hudText.gameObject.SetActive(false); }
    private void Update() { Frame(); }
    public void Frame()
    {
        if (!refresh.TryTake(Time.frameCount, Time.realtimeSinceStartupAsDouble, .1)) return;
        long begin = PerformanceProbe.Begin();
        try
        {
        if (!Arena.IsMode || StartOfRound.Instance == null)
        {
            // The text is only hidden, not destroyed, so the same object is reused when the mode
            // returns. The poster is destroyed and built again later.
            if (poster != null) Destroy(poster.gameObject); if (hudText != null) hudText.gameObject.SetActive(false);
            RestoreChat(); RestoreMonitors(); return;
        }
        if (HUDManager.Instance != null)
        {
            if (hudText == null)
            {
                // Copies the first native control tip's font, material, layer and root canvas, so
                // the text renders like the game's own HUD.
                var prototype = HUDManager.Instance.controlTipLines[0];
                var host = new GameObject("TFQ HUD"); host.layer = prototype.gameObject.layer;
                host.transform.SetParent(prototype.canvas.rootCanvas.transform, false);
                hudText = host.AddComponent<TextMeshProUGUI>();
                hudText.font = prototype.font; hudText.fontSharedMaterial = prototype.fontSharedMaterial;
                hudText.fontSize = 18; hudText.color = new Color(1f, 0.52f, .12f); hudText.raycastTarget = false;
                hudText.richText = false; hudText.enableWordWrapping = true;
                hudText.overflowMode = TextOverflowModes.Truncate; hudText.maxVisibleLines = 4;
                // Anchored top-left at a fixed offset. Arrange moves it below the sprint meter
                // when that meter exists.
                var rt = hudText.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
                rt.anchoredPosition = new Vector2(24, -180); rt.sizeDelta = new Vector2(210, 84);
            }
            var arena = Arena.Instance;
            var player = GameNetworkManager.Instance.localPlayerController;
            bool nativeVisible = HUDManager.Instance.HUDContainer != null && HUDManager.Instance.HUDContainer.activeInHierarchy;
            bool blocked = player == null || StartOfRound.Instance.shipIsLeaving ||
                player.inTerminalMenu || player.inSpecialMenu ||
                (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen) ||
                nativeHidden?.GetValue(HUDManager.Instance) is bool hidden && hidden;
            // Shown only when nothing blocks it and the native HUD container is active.
            hudText.gameObject.SetActive(!blocked && nativeVisible);
            string tip = "BUY GEAR\nCHOOSE A MOON";
            // For a player in a running arena, it shows kills, lives and progress toward the next
            // three-streak. Example: streak 7 shows NEXT 1/3.
            if (arena.Running && player != null && arena.Players.TryGetValue((int)player.playerClientId, out var runner))
                tip = $"KILLS {runner.Kills}  LIVES {runner.Lives}\nNEXT {runner.Streak % 3}/3  THREAT {Director.Threat}{(runner.Pending ? "\nREVIVING" : runner.Dead ? "\nSPECTATING" : "")}";
            else if (!StartOfRound.Instance.inShipPhase)
                tip = Departure.CanDepart ? "READY TO LEAVE" : (Director.Ready ? "ENTER TO BEGIN" : "PREPARING COMPLEX");
            var level = StartOfRound.Instance.currentLevel;
            // On the Artifice moon, before the arena runs and outside the ship phase, this text
            // replaces whatever was chosen above.
            if (!arena.Running && MoonPolicy.IsArtifice(level.levelID, level.PlanetName) && !StartOfRound.Instance.inShipPhase)
                tip = "SHOTGUNS VS OLD BIRDS\nNO INTERIOR";
            hudText.text = "THE FINAL QUOTA\n" + tip;
            Arrange(HUDManager.Instance, player);
            var start = StartOfRound.Instance;
            SetMonitor(start.profitQuotaMonitorText, "The Last Quota?");
            SetMonitor(start.deadlineMonitorText, "YOUR LAST LIFE");
        }
        // The poster refreshes once per second on its own timer, and also when the HUD block above
        // is skipped. It is built only once the HUD manager exists, since it takes its font.
        if (Time.realtimeSinceStartup < nextPoster) return;
        nextPoster = Time.realtimeSinceStartup + 1f;
        if (poster == null && HUDManager.Instance != null) CreatePoster();
        if (poster != null)
            poster.text = "THE FINAL QUOTA\n<size=70%>EMPLOYEE RECORDS</size>\n\n" + Arena.Instance.RecordText;
        }
        finally { PerformanceProbe.EndHud(begin); }
    }
    /// <summary>
    /// Places the text 10 units below the sprint meter, lined up with the chat's left edge but at
    /// least 18 units in. It then caps the chat box at 110 units tall.
    /// </summary>
    private void Arrange(HUDManager ui, PlayerControllerB player)
    {
        var area = hudText.rectTransform.parent as RectTransform;
        if (area == null) return;
        if (player != null && player.sprintMeterUI != null)
        {
            var sprint = RectTransformUtility.CalculateRelativeRectTransformBounds(area, player.sprintMeterUI.rectTransform);
            float chatLeft = ui.chatText != null ? RectTransformUtility.CalculateRelativeRectTransformBounds(area, ui.chatText.rectTransform).min.x : area.rect.xMin + 24;
            hudText.rectTransform.anchoredPosition = new Vector2(Mathf.Max(18f, chatLeft - area.rect.xMin), sprint.min.y - area.rect.yMax - 10f);
        }
        if (layoutHud != ui) // Restore the previous owner before reading new defaults.
        {
            RestoreChat(); layoutHud = ui;
            if (ui.chatText != null)
            {
                // Saves this HUD's chat and frame defaults, which RestoreChat later writes back.
                chatSize = ui.chatText.rectTransform.sizeDelta; chatPosition = ui.chatText.rectTransform.anchoredPosition; chatOverflow = ui.chatText.overflowMode;
                chatHeight = ui.chatText.rectTransform.rect.height;
                chatFrame = ui.chatText.transform.parent.Find("Image") as RectTransform;
                if (chatFrame != null) { frameSize = chatFrame.sizeDelta; framePosition = chatFrame.anchoredPosition; }
            }
        }
        if (ui.chatText != null && chatHeight > 0)
        {
            // Example: an original height of 150 gives a limit of 110 and an overflow of 40. With
            // pivot y 0 the text moves down 40 units, with pivot y 1 it stays, and the frame
            // shrinks by 40 and moves the same way.
            var text = ui.chatText.rectTransform; float limit = Mathf.Min(chatHeight, 110f);
            text.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, limit);
            float overflow = chatHeight - limit;
            text.anchoredPosition = chatPosition - Vector2.up * overflow * (1 - text.pivot.y);
            if (chatFrame != null)
            {
                chatFrame.sizeDelta = frameSize - Vector2.up * overflow;
                chatFrame.anchoredPosition = framePosition - Vector2.up * overflow * (1 - chatFrame.pivot.y);
            }
            ui.chatText.overflowMode = TextOverflowModes.Truncate;
        }
    }
    /// <summary>
    /// Writes back the saved chat and frame layout. Clearing layoutHud and chatHeight makes Arrange
    /// take a new snapshot before it resizes again.
    /// </summary>
    private void RestoreChat()
    {
        if (layoutHud != null && layoutHud.chatText != null)
        {
            layoutHud.chatText.rectTransform.sizeDelta = chatSize; layoutHud.chatText.rectTransform.anchoredPosition = chatPosition; layoutHud.chatText.overflowMode = chatOverflow;
        }
        if (chatFrame != null) { chatFrame.sizeDelta = frameSize; chatFrame.anchoredPosition = framePosition; }
        layoutHud = null; chatFrame = null; chatHeight = 0;
    }
    /// <summary>
    /// On the first call for a label, saves its layout and switches it to centred, wrapped
    /// auto-sizing from 8 up to its original size. Later calls only set the text.
    /// </summary>
    private void SetMonitor(TextMeshProUGUI label, string text)
    {
        if (label == null) return;
        if (!monitors.TryGetValue(label, out var state))
        {
            state = new MonitorLayout {
                Size = label.fontSize, Min = label.fontSizeMin, Max = label.fontSizeMax,
                Auto = label.enableAutoSizing, Wrap = label.enableWordWrapping,
                Align = label.alignment, Text = label.text };
            monitors[label] = state;
            label.enableAutoSizing = true; label.fontSizeMin = 8; label.fontSizeMax = Mathf.Max(8, state.Size);
            label.enableWordWrapping = true; label.alignment = TextAlignmentOptions.Center;
        }
        label.text = text;
    }
    /// <summary>
    /// Skips labels Unity has destroyed. Clearing the dictionary makes the next SetMonitor save the
    /// layout again.
    /// </summary>
    private void RestoreMonitors()
    {
        foreach (var entry in monitors)
        {
            var label = entry.Key; var state = entry.Value;
            if (label == null) continue;
            label.enableAutoSizing = state.Auto; label.fontSizeMin = state.Min; label.fontSizeMax = state.Max;
            label.fontSize = state.Size; label.enableWordWrapping = state.Wrap;
            label.alignment = state.Align; label.text = state.Text;
        }
        monitors.Clear();
    }
    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        RestoreChat(); RestoreMonitors();
        if (hudText != null) Destroy(hudText.gameObject); if (poster != null) Destroy(poster.gameObject);
    }
    /// <summary>
    /// Parents the poster to the first ship child whose name contains "poster", ignoring case,
    /// nudged 0.015 units along local -z. Without such a child it uses a fixed local spot, turned
    /// 90 degrees.
    /// </summary>
    private void CreatePoster()
    {
        var round = StartOfRound.Instance; Transform anchor = null;
        foreach (var transform in round.elevatorTransform.GetComponentsInChildren<Transform>(true))
            if (transform.name.IndexOf("poster", StringComparison.OrdinalIgnoreCase) >= 0) { anchor = transform; break; }

        var host = new GameObject("TFQ Records Poster");
        poster = host.AddComponent<TextMeshPro>();
        if (anchor != null)
        {
            host.transform.SetParent(anchor, false);
            host.transform.localPosition = new Vector3(0, 0, -0.015f);
            host.transform.localRotation = Quaternion.identity;
        }
        else
        {
            host.transform.SetParent(round.elevatorTransform, false);
            host.transform.localPosition = new Vector3(-2.8f, 2.1f, -2.5f);
            host.transform.localEulerAngles = new Vector3(0, 90, 0);
        }
        // Relies on the HUD manager existing, which the caller checks first.
        poster.font = HUDManager.Instance.controlTipLines[0].font;
        poster.fontSize = 2.2f; poster.color = new Color(1f, 0.55f, .15f);
        poster.alignment = TextAlignmentOptions.TopLeft; poster.enableWordWrapping = true;
        poster.rectTransform.sizeDelta = new Vector2(1.7f, 1.7f);
    }

    [HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu")]
    private static class PauseVisibility
    {
        private static void Postfix() => QuotaHud.Instance?.HideImmediately();
    }

    [HarmonyPatch(typeof(HUDManager), "HideHUD")]
    private static class NativeVisibility
    {
        private static void Postfix(bool hide) { if (hide) QuotaHud.Instance?.HideImmediately(); }
    }
}

/// <summary>
/// Preserves is true only for the player id on top of the stack. Each Exit pops the top entry once
/// even if disposed twice, so scopes must be disposed in reverse order of entry.
/// </summary>
public sealed class InventoryTransferScope
{
    private readonly Stack<int> players = new();
    public bool Preserves(int player) => players.Count > 0 && players.Peek() == player;
    public IDisposable Enter(int player)
    {
        players.Push(player);
        return new Exit(this);
    }

    private sealed class Exit : IDisposable
    {
        private readonly InventoryTransferScope owner;
        private bool disposed;
        public Exit(InventoryTransferScope scope) { owner = scope; }
        public void Dispose()
        {
            if (disposed) return;
            owner.players.Pop();
            disposed = true;
        }
    }
}
