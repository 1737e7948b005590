// Stand-in for Unity's Input System package (UnityEngine.InputSystem): a keyboard whose keys the
// stand-in host presses, and the callback context an input action hands its listeners. Not the
// package's code; written from the plug-in's callers.
namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled = 0, Waiting = 1, Started = 2, Performed = 3, Canceled = 4 }

    public class KeyControl
    {
        int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        /// <summary>Stand-in: the key goes down in the next EngineLoop frame.</summary>
        public void Press() => pressedFrame = Time.frameCount + 1;
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();
        public KeyControl tKey { get; } = new KeyControl();
    }

    public class InputAction
    {
        public struct CallbackContext
        {
            readonly InputActionPhase m_Phase;
            /// <summary>Stand-in: a context in the given phase.</summary>
            public CallbackContext(InputActionPhase phase) { m_Phase = phase; }
            public InputActionPhase phase => m_Phase;
            public bool performed => m_Phase == InputActionPhase.Performed;
        }
    }
}
