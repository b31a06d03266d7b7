// Stand-in for Unity's Input System (not its code): named actions that the host example presses and
// the game reads once, in the frame that follows.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        private int _pressedFrame = -1;
        public string name { get; internal set; }

        /// <summary>Presses the action; it reads as pressed in the next frame only.</summary>
        public void Press() => _pressedFrame = Time.frameCount + 1;

        public bool WasPressedThisFrame() => _pressedFrame == Time.frameCount;
    }

    public class InputActionAsset
    {
        private readonly Dictionary<string, InputAction> _actions = new Dictionary<string, InputAction>();

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (!_actions.TryGetValue(actionNameOrId, out InputAction a))
                _actions[actionNameOrId] = a = new InputAction { name = actionNameOrId };
            return a;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; } = new InputActionAsset();
    }
}
