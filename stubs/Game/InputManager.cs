// Stand-in for the host game's InputManager: named buttons whose states the host sets.
// Host setters: InputManager.SetButton(string name, bool held) holds or releases a button,
// InputManager.Release() lets every button go, and
// InputManager.SetLook(Vector2 degrees) turns the view (x yaw, y pitch) on the next frame.
// Button names: Forward, Back, Left, Right, Jump, Crouch, Sprint, Hand-Left, Hand-Right (the fire
// buttons of hands 0 and 1), Interact, Inventory, SwapHands, Pocket0, Pocket1, Pause.
// Rewired's player answers from the same states: the action id is the index in Names.
using System.Collections.Generic;
using UnityEngine;

public class InputManager : MonoBehaviour
{
    public static readonly string[] Names = { "Forward", "Back", "Left", "Right", "Jump", "Crouch", "Sprint", "Hand-Left", "Hand-Right",
        "Interact", "Inventory", "SwapHands", "Pocket0", "Pocket1", "Pause" };

    public class ButtonInput
    {
        public string name;
        public Rewired.InputAction action, altAction;
        internal bool held;
        internal int changeFrame = -10;

        public bool Pressed { get { return held; } }
        /// True only during the frame after the press, as Input.GetKeyDown.
        public bool Down { get { return held && Time.frameCount == changeFrame + 1; } }
        public bool Up { get { return !held && Time.frameCount == changeFrame + 1; } }
    }

    public static InputManager instance;
    static readonly Dictionary<string, ButtonInput> buttons = new Dictionary<string, ButtonInput>();
    static Vector2 look;

    static InputManager()
    {
        for (int id = 0; id < Names.Length; id++)
            buttons[Names[id]] = new ButtonInput { name = Names[id], action = new Rewired.InputAction { id = id, name = Names[id] } };
    }

    void Awake() { instance = this; }

    public static ButtonInput GetButton(string name)
    {
        ButtonInput button;
        return name != null && buttons.TryGetValue(name, out button) ? button : null;
    }

    public static void SetButton(string name, bool held)
    {
        ButtonInput button = GetButton(name);
        if (button == null || button.held == held) return;
        button.held = held;
        button.changeFrame = Time.frameCount;
    }

    /// Releases every button and drops pending look input (for a fresh start).
    public static void Release()
    {
        look = Vector2.zero;
        foreach (ButtonInput button in buttons.Values) { button.held = false; button.changeFrame = -10; }
    }

    public static void SetLook(Vector2 degrees) { look += degrees; }

    /// The look input gathered since the last call.
    public static Vector2 TakeLook() { Vector2 taken = look; look = Vector2.zero; return taken; }

    /// No gamepad is attached here: the host plays with keys and mouse.
    public static bool IsGamepad() { return false; }
}
