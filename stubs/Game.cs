// Stand-ins for the game's own classes that Photo Mode reads or patches, each doing its plain job.
// The lobby that builds them is in Lobby.cs.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T I { get; private set; }

    private void Awake() => I = this as T;
}

public abstract class NetworkSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T I { get; private set; }

    private void Awake() => I = this as T;
}

public sealed class TextChannelManager : NetworkSingleton<TextChannelManager>
{
    /// <summary>The local player.</summary>
    public Transform MainPlayer { get; internal set; }
}

public sealed class MainSceneManager : MonoSingleton<MainSceneManager> { }

public sealed class TaskManager : MonoSingleton<TaskManager>
{
    public bool IsWriting { get; internal set; }

    public void OnWritingDeactive()
    {
        IsWriting = false;
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
    }
}

public enum ResolutionMode { Normal, Compact }

public sealed class OverlayManager : MonoSingleton<OverlayManager>
{
    public ResolutionMode ResolutionMode { get; set; }
}

public sealed class SwanManager : NetworkSingleton<SwanManager>
{
    /// <summary>True while the local player is parented under the swan.</summary>
    public bool IsPlayerOnSwan()
    {
        var channels = NetworkSingleton<TextChannelManager>.I;
        return channels != null && channels.MainPlayer != null && channels.MainPlayer.IsChildOf(transform);
    }
}

public sealed class SettingsController : MonoSingleton<SettingsController>
{
    /// <summary>The settings menu's canvas, disabled until the menu is opened.</summary>
    public Canvas GetCanvas { get; internal set; }
}

public sealed class InputManager : MonoSingleton<InputManager>
{
    public bool EnterKeyDown { get; private set; }
    public bool EnterKeyUp { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        EnterKeyDown = Input.GetKeyDown(KeyCode.Return);
        EnterKeyUp = Input.GetKeyUp(KeyCode.Return);
    }
}

public sealed class UIManager : MonoSingleton<UIManager>
{
#pragma warning disable 0169, 0649 // set by the lobby, as Unity sets serialized fields
    private GameObject _messagePanelParent;
    private GameObject _messagePanel;
    private RectTransform _messagePanelTransform;
    private TMP_InputField _messageInputField;
    private GameObject _globalPanel;
    private GameObject _localPanel;
    private RectTransform _globalMessagePanel;
    private RectTransform _localMessagePanel;
#pragma warning restore 0169, 0649

    public TMP_InputField MessageInputField => _messageInputField;

    /// <summary>True while the player has minimised the chat.</summary>
    public bool IsMessagePanelHidden { get; set; }

    /// <summary>Enter starts writing in the chat box, or sends the message and stops.</summary>
    private void Update()
    {
        var input = MonoSingleton<InputManager>.I;
        var tasks = MonoSingleton<TaskManager>.I;
        if (input == null || tasks == null || !input.EnterKeyDown) return;
        if (tasks.IsWriting)
        {
            tasks.OnWritingDeactive();
            return;
        }
        tasks.IsWriting = true;
        _messageInputField.Select();
    }
}

public sealed class SFXManager : MonoSingleton<SFXManager>
{
    public int Clicks { get; private set; }

    public void PlayUIClick()
    {
        Clicks++;
        Console.WriteLine("[SFX] UI click");
    }
}

/// <summary>A player's name tag and chat bubbles, on a world-space canvas.</summary>
public sealed class TextBubbleController : MonoBehaviour
{
    private Canvas _textBubbleCanvas;

    private void Awake() => _textBubbleCanvas = GetComponent<Canvas>();
}

public sealed class PlayerMovementController : MonoBehaviour
{
    private void LateUpdate() => SetScreenCameraRotation();

    /// <summary>Turns the main camera towards this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScreenCameraRotation()
    {
        var camera = Camera.main;
        if (camera != null) camera.transform.rotation = Facing(camera.transform.position, transform.position);
    }

    internal static Quaternion Facing(Vector3 from, Vector3 to)
    {
        var d = to - from;
        double pitch = -Math.Atan2(d.y, Math.Sqrt(d.x * d.x + d.z * d.z)), yaw = Math.Atan2(d.x, d.z);
        return Quaternion.Euler((float)(pitch * 180.0 / Math.PI), (float)(yaw * 180.0 / Math.PI), 0f);
    }
}
