// Stand-in for the Unity Input System (keyboard keys read by the game), written for this project.
namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        bool pending, pressed;
        public string name { get; }
        internal KeyControl(string name) { this.name = name; }
        public bool wasPressedThisFrame => pressed;
        /// <summary>
        /// Press has no counterpart in Unity's KeyControl; it queues a press that the next
        /// BeginFrame turns into wasPressedThisFrame.
        /// </summary>
        public void Press() => pending = true;
        internal void Begin() { pressed = pending; pending = false; }
        internal void End() => pressed = false;
        internal void Clear() => pending = pressed = false;
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl enterKey { get; } = new KeyControl("enter");
        public KeyControl numpadEnterKey { get; } = new KeyControl("numpadEnter");
        public KeyControl spaceKey { get; } = new KeyControl("space");
        public KeyControl tKey { get; } = new KeyControl("t");
        public KeyControl rKey { get; } = new KeyControl("r");
        KeyControl[] All => new[] { enterKey, numpadEnterKey, spaceKey, tKey, rKey };
        internal void BeginFrame() { foreach (var k in All) k.Begin(); }
        internal void EndFrame() { foreach (var k in All) k.End(); }
        internal void ResetKeys() { foreach (var k in All) k.Clear(); }
    }
}
