// Stand-in for UnityEngine.InputSystem (Mouse, Keyboard, their controls, PlayerInput): devices
// exist only after BoplModKit.Stubs.Engine.AddInputDevices, and input is fed one frame at a time
// by the host. Written from the mod's calls only.
namespace UnityEngine.InputSystem
{
    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue()
        {
            return value;
        }
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Mouse
    {
        /// <summary>Null until the host adds input devices.</summary>
        public static Mouse current { get; internal set; }

        public Vector2Control scroll { get; } = new Vector2Control();
    }

    public class Keyboard
    {
        /// <summary>Null until the host adds input devices.</summary>
        public static Keyboard current { get; internal set; }

        public KeyControl cKey { get; } = new KeyControl();
    }

    public class PlayerInput : Behaviour
    {
    }
}
