// Stand-in for Managed DirectX 9 (DirectInput): no rendering or audio output.
// The keyboard state comes from the WinForms key events of the control given to SetCooperativeLevel (and its children).
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectInput
{
    /// <summary>DIK scan codes.</summary>
    public enum Key
    {
        Escape = 1, D1 = 2, D2 = 3, D3 = 4, D4 = 5, D5 = 6, D6 = 7, D7 = 8, D8 = 9, D9 = 10, D0 = 11, Tab = 15,
        Q = 16, W = 17, E = 18, R = 19, T = 20, Y = 21, U = 22, I = 23, O = 24, P = 25, LeftControl = 29,
        A = 30, S = 31, D = 32, F = 33, G = 34, H = 35, J = 36, K = 37, L = 38, LeftShift = 42,
        Z = 44, X = 45, C = 46, V = 47, B = 48, N = 49, M = 50, RightShift = 54, LeftAlt = 56, Space = 57,
        NumPad7 = 71, NumPad8 = 72, NumPad9 = 73, NumPad4 = 75, NumPad5 = 76, NumPad6 = 77,
        NumPad1 = 79, NumPad2 = 80, NumPad3 = 81, NumPad0 = 82, RightControl = 157, RightAlt = 184,
        UpArrow = 200, LeftArrow = 203, RightArrow = 205, DownArrow = 208,
    }

    [Flags] public enum CooperativeLevelFlags { Exclusive = 1, NonExclusive = 2, Foreground = 4, Background = 8, NoWindowsKey = 16 }

    public static class SystemGuid
    {
        public static readonly Guid Keyboard = new Guid("6f1d2b61-d5a0-11cf-bfc7-444553540000");
        public static readonly Guid Mouse = new Guid("6f1d2b60-d5a0-11cf-bfc7-444553540000");
    }

    public class KeyboardState
    {
        readonly HashSet<Key> down;
        internal KeyboardState(HashSet<Key> down) { this.down = new HashSet<Key>(down); }
        public bool this[Key key] => down.Contains(key);
    }

    public class Device : IDisposable
    {
        readonly HashSet<Key> down = new HashSet<Key>();
        readonly Guid deviceGuid;
        Control window;

        public Device(Guid deviceGuid) { this.deviceGuid = deviceGuid; }

        public void SetCooperativeLevel(Control control, CooperativeLevelFlags flags)
        {
            Unhook(window);
            window = control;
            // Only a keyboard device is hooked, so a mouse device never sees input, unlike in
            // DirectInput.
            if (deviceGuid == SystemGuid.Keyboard) Hook(control);
        }

        /// <summary>
        /// Does nothing, while DirectInput needs the device acquired before it reports state.
        /// </summary>
        public void Acquire() { }

        public KeyboardState GetCurrentKeyboardState() { lock (down) return new KeyboardState(down); }

        void Hook(Control c)
        {
            if (c == null) return;
            c.KeyDown += OnKeyDown; c.KeyUp += OnKeyUp; c.LostFocus += OnLostFocus; c.ControlAdded += OnControlAdded;
            foreach (Control child in c.Controls) Hook(child);
        }
        void Unhook(Control c)
        {
            if (c == null) return;
            c.KeyDown -= OnKeyDown; c.KeyUp -= OnKeyUp; c.LostFocus -= OnLostFocus; c.ControlAdded -= OnControlAdded;
            foreach (Control child in c.Controls) Unhook(child);
        }
        void OnControlAdded(object sender, ControlEventArgs e) { Hook(e.Control); }
        void OnLostFocus(object sender, EventArgs e)
        {
            Form f = window as Form ?? window?.FindForm();
            if (f != null && !f.ContainsFocus) lock (down) down.Clear();
        }
        void OnKeyDown(object sender, KeyEventArgs e) { if (ToKey(e.KeyCode, out Key k)) lock (down) down.Add(k); }
        void OnKeyUp(object sender, KeyEventArgs e) { if (ToKey(e.KeyCode, out Key k)) lock (down) down.Remove(k); }

        static bool ToKey(Keys code, out Key key)
        {
            switch (code)
            {
                case Keys.ShiftKey: case Keys.LShiftKey: key = Key.LeftShift; return true;
                case Keys.RShiftKey: key = Key.RightShift; return true;
                case Keys.ControlKey: case Keys.LControlKey: key = Key.LeftControl; return true;
                case Keys.RControlKey: key = Key.RightControl; return true;
                case Keys.Menu: case Keys.LMenu: key = Key.LeftAlt; return true;
                case Keys.RMenu: key = Key.RightAlt; return true;
                case Keys.Up: key = Key.UpArrow; return true;
                case Keys.Down: key = Key.DownArrow; return true;
                case Keys.Left: key = Key.LeftArrow; return true;
                case Keys.Right: key = Key.RightArrow; return true;
            }
            // letters, digits D0-D9, NumPad0-9, Space, Tab, Escape share their names
            return Enum.TryParse(code.ToString(), out key) && Enum.IsDefined(typeof(Key), key);
        }

        public void Dispose() { Unhook(window); window = null; }
    }
}
