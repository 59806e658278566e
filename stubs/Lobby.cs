// Stand-in for the game's lobby scene. Load() does what the game does when a lobby loads: it
// destroys every object not kept by DontDestroyOnLoad and builds the camera, the local player and
// one other with their name tags, the managers, the event system, the HUD with its chat box, the
// settings menu's canvas (closed) and the swan.
using System.Reflection;
using Cinemachine;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Lobby
{
    public static void Load()
    {
        Engine.DestroyRoots(keepKept: true);

        var player = Player("Player", new Vector3(0f, 0f, 0f));
        player.AddComponent<PlayerMovementController>();
        Player("Friend", new Vector3(2f, 0f, 1f));

        var managers = new GameObject("Managers");
        managers.AddComponent<TextChannelManager>().MainPlayer = player.transform;
        managers.AddComponent<MainSceneManager>();
        managers.AddComponent<TaskManager>();
        managers.AddComponent<OverlayManager>();
        managers.AddComponent<InputManager>();
        var ui = managers.AddComponent<UIManager>();
        managers.AddComponent<SFXManager>();
        var settings = managers.AddComponent<SettingsController>();
        new GameObject("EventSystem").AddComponent<EventSystem>();

        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<CinemachineBrain>();
        CinemachineBrain.Follow(camera.transform);

        var hud = Canvas("HUD");
        hud.AddComponent<GraphicRaycaster>();
        Ui("Clock", hud);
        Ui("Quests", hud);
        Ui("Hotbar", hud);
        var panelParent = Ui("MessagePanelParent", hud);
        var panel = Ui("MessagePanel", panelParent);
        var globalPanel = Ui("GlobalPanel", panel);
        var localPanel = Ui("LocalPanel", panel);
        var field = Ui("MessageInputField", panel);
        ((RectTransform)field.transform).screenRect = new Rect(8f, 8f, 240f, 24f);
        Set(ui, "_messagePanelParent", panelParent);
        Set(ui, "_messagePanel", panel);
        Set(ui, "_messagePanelTransform", panel.transform);
        Set(ui, "_messageInputField", field.AddComponent<TMP_InputField>());
        Set(ui, "_globalPanel", globalPanel);
        Set(ui, "_localPanel", localPanel);
        Set(ui, "_globalMessagePanel", Ui("GlobalMessages", globalPanel).transform);
        Set(ui, "_localMessagePanel", Ui("LocalMessages", localPanel).transform);

        var menu = Canvas("Settings");
        Ui("SettingsMenu", menu);
        settings.GetCanvas = menu.GetComponent<Canvas>();
        settings.GetCanvas.enabled = false;

        new GameObject("Swan").AddComponent<SwanManager>();
    }

    private static GameObject Player(string name, Vector3 position)
    {
        var player = new GameObject(name);
        player.transform.position = position;
        var nameTag = new GameObject(name + "NameTag", typeof(RectTransform));
        nameTag.transform.parent = player.transform;
        nameTag.transform.position = position + Vector3.up * 2f;
        nameTag.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        nameTag.AddComponent<TextBubbleController>();
        return player;
    }

    private static GameObject Canvas(string name)
    {
        var canvas = new GameObject(name, typeof(RectTransform));
        canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return canvas;
    }

    private static GameObject Ui(string name, GameObject parent)
    {
        var element = new GameObject(name, typeof(RectTransform));
        element.transform.parent = parent.transform;
        return element;
    }

    // The game's UIManager gets these from its scene, as serialized fields.
    private static void Set(UIManager ui, string field, object value) =>
        typeof(UIManager).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ui, value);
}
