// Stand-in for the host game's HUD, pause menu and sound classes: they hold the values the game sets on them
// (nothing is drawn or played). Not the game's code; written from the plug-in's callers.
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public enum SpecialHUDMenu { OldPhone }

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public GameObject HUDContainer;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public TextMeshProUGUI chatText;
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public bool tipIsWarning;
    public GameObject Clock;
    public int displayedHealth = 100;
    public float visorCracks;
    public bool nearDepthOfFieldEnabled;
    public TextMeshProUGUI spectatingPlayerText;
    public Image holdButtonToEndGameEarlyMeter;
    public TextMeshProUGUI holdButtonToEndGameEarlyText;
    public TextMeshProUGUI holdButtonToEndGameEarlyVotesText;
    public Animator HUDAnimator;
    public Animator gameOverAnimator;
    public Animator gasHelmetAnimator;
    public AudioLowPassFilter audioListenerLowPass;
    public bool setUnderwaterFilter;
    public float cadaverFilter;
    public float spitOnCameraAlpha;
    /// <summary>Seconds the scan button has been held down; a scan runs while it is above 0.</summary>
    public float playerPingingScan;

    private bool hudHidden;
    private float holdButtonToEndGameEarlyHoldTime;
    private bool scanHeld;
    private const float HoldToEndGameSeconds = 5f;

    void Awake() { Instance = this; }

    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>
    /// Shows a tip in the tips panel. With useSave the tip is shown once per save-independent key, as the game
    /// does for its first-time tips.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (useSave)
        {
            if (ES3.Load(prefsKey, "LCGeneralSaveData", false)) return;
            ES3.Save(prefsKey, true, "LCGeneralSaveData");
        }
        if (tipsPanelHeader != null) tipsPanelHeader.text = headerText;
        if (tipsPanelBody != null) tipsPanelBody.text = bodyText;
        tipIsWarning = isWarning;
    }

    public void UpdateHealthUI(int health, bool hurtPlayer = true) { displayedHealth = health; }

    public void HideHUD(bool hide) { hudHidden = hide; }

    public void SetClockVisible(bool visible) { if (Clock != null) Clock.SetActive(visible); }

    public void SetCracksOnVisor(float playerHealth) { visorCracks = playerHealth; }

    public void SetNearDepthOfFieldEnabled(bool enabled) { nearDepthOfFieldEnabled = enabled; }

    public void RemoveSpectateUI() { if (spectatingPlayerText != null) spectatingPlayerText.text = ""; }

    /// <summary>The scan button: pressing it starts a scan, and its held state drives the hold-to-leave meter.</summary>
    public void PingScan_performed(InputAction.CallbackContext context)
    {
        scanHeld = context.performed;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (context.performed && local != null && !local.isPlayerDead) playerPingingScan = 0.3f;
    }

    /// <summary>
    /// A dead player on a landed moon is offered to vote the ship away early by holding the scan button for five
    /// seconds.
    /// </summary>
    public void Update()
    {
        if (playerPingingScan > 0f) playerPingingScan -= Time.deltaTime;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        var round = StartOfRound.Instance;
        bool spectating = local != null && local.isPlayerDead && round != null && !round.inShipPhase && !round.shipIsLeaving;
        if (holdButtonToEndGameEarlyMeter != null) holdButtonToEndGameEarlyMeter.gameObject.SetActive(spectating);
        if (!spectating)
        {
            holdButtonToEndGameEarlyHoldTime = 0f;
            if (holdButtonToEndGameEarlyText != null) holdButtonToEndGameEarlyText.text = "";
            return;
        }
        var time = TimeOfDay.Instance;
        bool voted = time != null && time.votedShipToLeaveEarlyThisRound;
        if (holdButtonToEndGameEarlyText != null)
            holdButtonToEndGameEarlyText.text = voted ? "Voted for ship to leave early" : "Tell autopilot ship to leave early : [RMB] (Hold)";
        if (holdButtonToEndGameEarlyVotesText != null && time != null)
            holdButtonToEndGameEarlyVotesText.text = "(" + time.votesForShipToLeaveEarly + " Votes)";
        holdButtonToEndGameEarlyHoldTime = scanHeld && !voted ? holdButtonToEndGameEarlyHoldTime + Time.deltaTime : 0f;
        if (holdButtonToEndGameEarlyMeter != null) holdButtonToEndGameEarlyMeter.fillAmount = holdButtonToEndGameEarlyHoldTime / HoldToEndGameSeconds;
        if (holdButtonToEndGameEarlyHoldTime >= HoldToEndGameSeconds && time != null)
        {
            holdButtonToEndGameEarlyHoldTime = 0f;
            time.VoteShipToLeaveEarly();
        }
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;

    public void OpenQuickMenu()
    {
        isMenuOpen = true;
        if (menuContainer != null) menuContainer.SetActive(true);
    }

    public void CloseQuickMenu()
    {
        isMenuOpen = false;
        if (menuContainer != null) menuContainer.SetActive(false);
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public float earsRingingTimer;
    public bool alternateEarsRinging;
    public float[] playerVoicePitchTargets = { 1f, 1f, 1f, 1f };
    public float[] playerVoicePitchLerpSpeed = { 3f, 3f, 3f, 3f };
    public float[] playerVoicePitches = { 1f, 1f, 1f, 1f };
    public int currentMixerSnapshotID;

    void Awake() { Instance = this; }

    void OnDestroy() { if (Instance == this) Instance = null; }

    public void SetPlayerPitch(float pitch, int playerObjNum)
    {
        if (playerObjNum >= 0 && playerObjNum < playerVoicePitches.Length) playerVoicePitches[playerObjNum] = pitch;
    }

    public void SetDiageticMixerSnapshot(int snapshotID = 0, float transitionTime = 1f) { currentMixerSnapshotID = snapshotID; }
}

public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets = new AudioReverbTrigger[0];
}

/// <summary>A reverb zone setting; applying it records it as the player's current reverb.</summary>
public class AudioReverbTrigger : MonoBehaviour
{
    public void ChangeAudioReverbForPlayer(PlayerControllerB pScript) { if (pScript != null) pScript.currentAudioTrigger = this; }
}

public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
}
