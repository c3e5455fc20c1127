/*
 * Tracks which keys are held on a Windows Forms form, forwards its key events to caller-supplied
 * delegates, and converts between Keys values and short display names. The constructor subscribes
 * to the form's KeyDown and KeyUp events. Form_KeyDown records the key in pressedDownKeys; for
 * each key it has a flag for, it sets that flag and calls onFormKeyDown only on the first KeyDown
 * since the flag was last cleared, then calls onFormKeyPressed for every KeyDown. Form_KeyUp
 * removes the key, clears its flag and calls onFormKeyUp. ClearKeysStatus resets all of that state
 * at once, and GetPressedKeyInfoString renders pressedDownKeys through the static name table that
 * the static constructor builds.
 */
using System;
using System.Windows.Forms;
using System.Collections;

namespace LanlaNor
{
    /// <summary>
    /// The public bool fields mirror the held state of the keys the handlers have branches for.
    /// pressedDownKeys holds every key code seen going down and not yet up, including keys without
    /// a flag. The static members need no instance and only translate between Keys values and
    /// names.
    /// </summary>
    public class KeyboardControler
    {
        /// <summary>
        /// Wraps a Keys value in a reference type so a name lookup can return null for an unknown
        /// name instead of some Keys value.
        /// </summary>
        public class ReferenceKey
        {
            public Keys key;

            public ReferenceKey(Keys key)
            {
                this.key = key;
            }
        }

        /// <summary>
        /// Fills both lookup tables once, before any static member or instance of the class is
        /// first used. The forward table is written first and the reverse table is derived from it
        /// afterwards, so the reverse table holds only the names that remain in the forward table.
        /// </summary>
        static KeyboardControler()
        {
            // Both tables use Hashtable's default comparers, so boxed Keys keys match by value and
            // string keys match case-sensitively.
            keyShortName_table = new Hashtable();
            shortName_key_table = new Hashtable();

            // Letter keys are named by their capital letter, e.g. Keys.A gives "A".
            keyShortName_table[Keys.A] = "A";
            keyShortName_table[Keys.B] = "B";
            keyShortName_table[Keys.C] = "C";
            keyShortName_table[Keys.D] = "D";
            keyShortName_table[Keys.E] = "E";
            keyShortName_table[Keys.F] = "F";
            keyShortName_table[Keys.G] = "G";
            keyShortName_table[Keys.H] = "H";
            keyShortName_table[Keys.I] = "I";
            keyShortName_table[Keys.J] = "J";
            keyShortName_table[Keys.K] = "K";
            keyShortName_table[Keys.L] = "L";
            keyShortName_table[Keys.M] = "M";
            keyShortName_table[Keys.N] = "N";
            keyShortName_table[Keys.O] = "O";
            keyShortName_table[Keys.P] = "P";
            keyShortName_table[Keys.Q] = "Q";
            keyShortName_table[Keys.R] = "R";
            keyShortName_table[Keys.S] = "S";
            keyShortName_table[Keys.T] = "T";
            keyShortName_table[Keys.U] = "U";
            keyShortName_table[Keys.V] = "V";
            keyShortName_table[Keys.W] = "W";
            keyShortName_table[Keys.X] = "X";
            keyShortName_table[Keys.Y] = "Y";
            keyShortName_table[Keys.Z] = "Z";

            // In Windows Forms, Keys.Enter and Keys.Return are the same enum value, so these two
            // writes hit one entry and the later one leaves that key named "Return"; "Enter" then
            // never reaches the reverse table. Ctrl, Shift and Alt are stored under the
            // ControlKey, ShiftKey and Menu codes, which are the codes KeyDown reports for those
            // keys.
            keyShortName_table[Keys.Escape] = "Esc";
            keyShortName_table[Keys.Enter] = "Enter";
            keyShortName_table[Keys.Return] = "Return";
            keyShortName_table[Keys.Space] = "Space";
            keyShortName_table[Keys.Delete] = "Delete";
            keyShortName_table[Keys.ControlKey] = "Ctrl";
            keyShortName_table[Keys.ShiftKey] = "Shift";
            keyShortName_table[Keys.Menu] = "Alt";
            keyShortName_table[Keys.Home] = "Home";
            keyShortName_table[Keys.F1] = "F1";
            keyShortName_table[Keys.F2] = "F2";
            keyShortName_table[Keys.F3] = "F3";
            keyShortName_table[Keys.F4] = "F4";
            keyShortName_table[Keys.F5] = "F5";
            keyShortName_table[Keys.F6] = "F6";
            keyShortName_table[Keys.F7] = "F7";
            keyShortName_table[Keys.F8] = "F8";
            keyShortName_table[Keys.F9] = "F9";
            keyShortName_table[Keys.F10] = "F10";
            keyShortName_table[Keys.F11] = "F11";
            keyShortName_table[Keys.F12] = "F12";

            // Only the top-row digits get names. The numeric keypad keys have no entry, so
            // GetKeyShortName returns null for them even though the handlers track them.
            keyShortName_table[Keys.D1] = "1";
            keyShortName_table[Keys.D2] = "2";
            keyShortName_table[Keys.D3] = "3";
            keyShortName_table[Keys.D4] = "4";
            keyShortName_table[Keys.D5] = "5";
            keyShortName_table[Keys.D6] = "6";
            keyShortName_table[Keys.D7] = "7";
            keyShortName_table[Keys.D8] = "8";
            keyShortName_table[Keys.D9] = "9";
            keyShortName_table[Keys.D0] = "0";

            // Inverts the forward table so each short name maps back to its boxed Keys value; each
            // name appears once in the forward table, so no reverse entry is overwritten.
            foreach (Keys key in keyShortName_table.Keys)
            {
                shortName_key_table[(string)keyShortName_table[key]] = key;
            }
        }

        #region Static Methods
        /// <summary>
        /// Returns null for any key without an entry, such as NumPad5 or an arrow key, because the
        /// Hashtable indexer yields null for a missing key and null casts to string without error.
        /// </summary>
        public static string GetKeyShortName(Keys key)
        {
            return (string) keyShortName_table[key];
        }

        /// <summary>
        /// A null or empty name returns null before any lookup, since a Hashtable indexer throws on
        /// a null key. The existence check uses the name as given while the final lookup trims it.
        /// Because no stored name has surrounding spaces, a padded name such as " A" fails the
        /// check and returns null, while "A" returns a ReferenceKey holding Keys.A. Matching is
        /// case-sensitive, so "a" returns null.
        /// </summary>
        public static ReferenceKey GetKeyFromShortName(string keyShortName)
        {
            if (keyShortName != null
                && keyShortName != String.Empty
                && shortName_key_table[keyShortName] != null)
            {
                // Each call allocates a new wrapper, so two lookups of the same name give distinct
                // objects with equal key fields.
                return new ReferenceKey((Keys) shortName_key_table[keyShortName.Trim()]);
            }

            // Reached for null, empty, padded or unknown names, so callers must check for null
            // before reading key.
            return null;
        }
        #endregion

        /// <summary>
        /// All three delegate types share the KeyEventHandler signature, so one method can be
        /// passed for any of them. They are still distinct types, so a delegate of one cannot be
        /// assigned to a field of another without wrapping it.
        /// </summary>
        public delegate void OnFormKeyDown(Object sender, KeyEventArgs e);
        public delegate void OnFormKeyPressed(Object sender, KeyEventArgs e);
        public delegate void OnFormKeyUp(Object sender, KeyEventArgs e);
        /// <summary>
        /// Any of these may be null, in which case the matching event is simply not forwarded.
        /// Because they are public fields, they can be replaced after construction, and the change
        /// takes effect on the next key event.
        /// </summary>
        public OnFormKeyDown onFormKeyDown;
        public OnFormKeyUp onFormKeyUp;
        public OnFormKeyPressed onFormKeyPressed;

        Form form;
        /// <summary>
        /// Keys are the boxed KeyCode of each held key and the value is always true, so only the
        /// set of keys matters. Unlike the bool flags, it covers every key the form reports,
        /// including keys the handlers have no branch for.
        /// </summary>
        public Hashtable pressedDownKeys = new Hashtable();

        /// <summary>
        /// Each flag is set by the first KeyDown for its key and cleared by its KeyUp or by
        /// ClearKeysStatus. While a flag is set, further KeyDowns for that key, such as keyboard
        /// auto-repeat, do not reach onFormKeyDown.
        /// </summary>
        public bool Key_Escape_Down = false;
        public bool Key_Enter_Down = false;
        public bool Key_Return_Down = false;
        public bool Key_Space_Down = false;
        public bool Key_Delete_Down = false;
        public bool Key_Home_Down = false;

        public bool Key_F1_Down = false;
        public bool Key_F2_Down = false;
        public bool Key_F3_Down = false;
        public bool Key_F4_Down = false;
        public bool Key_F5_Down = false;
        public bool Key_F6_Down = false;
        public bool Key_F7_Down = false;
        public bool Key_F8_Down = false;
        public bool Key_F9_Down = false;
        public bool Key_F10_Down = false;
        public bool Key_F11_Down = false;
        public bool Key_F12_Down = false;

        public bool Key_Ctrl_Down = false;
        public bool Key_Shift_Down = false;
        public bool Key_Alt_Down = false;

        public bool Key_D0_Down = false;
        public bool Key_D1_Down = false;
        public bool Key_D2_Down = false;
        public bool Key_D3_Down = false;
        public bool Key_D4_Down = false;
        public bool Key_D5_Down = false;
        public bool Key_D6_Down = false;
        public bool Key_D7_Down = false;
        public bool Key_D8_Down = false;
        public bool Key_D9_Down = false;

        /// <summary>
        /// Keypad digits are tracked separately from the top-row D0 to D9 flags; the Key_0_Down to
        /// Key_9_Down properties below merge the two.
        /// </summary>
        public bool Key_N0_Down = false;
        public bool Key_N1_Down = false;
        public bool Key_N2_Down = false;
        public bool Key_N3_Down = false;
        public bool Key_N4_Down = false;
        public bool Key_N5_Down = false;
        public bool Key_N6_Down = false;
        public bool Key_N7_Down = false;
        public bool Key_N8_Down = false;
        public bool Key_N9_Down = false;

        /// <summary>
        /// True while either copy of the digit is held; e.g. holding only NumPad0 makes this true
        /// while Key_D0_Down stays false.
        /// </summary>
        public bool Key_0_Down
        {
            get
            {
                return Key_D0_Down || Key_N0_Down;
            }
        }
        public bool Key_1_Down
        {
            get
            {
                return Key_D1_Down || Key_N1_Down;
            }
        }
        public bool Key_2_Down
        {
            get
            {
                return Key_D2_Down || Key_N2_Down;
            }
        }
        public bool Key_3_Down
        {
            get
            {
                return Key_D3_Down || Key_N3_Down;
            }
        }
        public bool Key_4_Down
        {
            get
            {
                return Key_D4_Down || Key_N4_Down;
            }
        }
        public bool Key_5_Down
        {
            get
            {
                return Key_D5_Down || Key_N5_Down;
            }
        }
        public bool Key_6_Down
        {
            get
            {
                return Key_D6_Down || Key_N6_Down;
            }
        }
        public bool Key_7_Down
        {
            get
            {
                return Key_D7_Down || Key_N7_Down;
            }
        }
        public bool Key_8_Down
        {
            get
            {
                return Key_D8_Down || Key_N8_Down;
            }
        }
        public bool Key_9_Down
        {
            get
            {
                return Key_D9_Down || Key_N9_Down;
            }
        }

        /// <summary>
        /// Letter flags follow the same set-on-first-KeyDown, clear-on-KeyUp rule. KeyCode does not
        /// distinguish case, so A and Shift+A set the same flag.
        /// </summary>
        public bool Key_A_Down = false;
        public bool Key_B_Down = false;
        public bool Key_C_Down = false;
        public bool Key_D_Down = false;
        public bool Key_E_Down = false;
        public bool Key_F_Down = false;
        public bool Key_G_Down = false;
        public bool Key_H_Down = false;
        public bool Key_I_Down = false;
        public bool Key_J_Down = false;
        public bool Key_K_Down = false;
        public bool Key_L_Down = false;
        public bool Key_M_Down = false;
        public bool Key_N_Down = false;
        public bool Key_O_Down = false;
        public bool Key_P_Down = false;
        public bool Key_Q_Down = false;
        public bool Key_R_Down = false;
        public bool Key_S_Down = false;
        public bool Key_T_Down = false;
        public bool Key_U_Down = false;
        public bool Key_V_Down = false;
        public bool Key_W_Down = false;
        public bool Key_X_Down = false;
        public bool Key_Y_Down = false;
        public bool Key_Z_Down = false;

        /// <summary>
        /// Stores the delegates before subscribing, so the first key event already sees them. form
        /// must not be null, because its events are accessed directly here.
        /// </summary>
        public KeyboardControler(
            Form form,
            OnFormKeyDown onFormKeyDown,
            OnFormKeyUp onFormKeyUp,
            OnFormKeyPressed onFormKeyPressed)
        {
            this.form = form;
            this.onFormKeyDown = onFormKeyDown;
            this.onFormKeyUp = onFormKeyUp;
            this.onFormKeyPressed = onFormKeyPressed;

            // The form raises these events only while it, rather than a child control, has focus,
            // unless its KeyPreview property is true.
            form.KeyDown += new KeyEventHandler(this.Form_KeyDown);
            form.KeyUp += new KeyEventHandler(this.Form_KeyUp);
        }

        /// <summary>
        /// Handles every KeyDown from the form, including auto-repeats while a key is held. Trace
        /// holding A for three KeyDown events and then releasing it: the first event sets
        /// Key_A_Down and calls onFormKeyDown, and all three call onFormKeyPressed. The next two
        /// skip onFormKeyDown because the flag is set. Form_KeyUp then clears the flag and calls
        /// onFormKeyUp once.
        /// </summary>
        private void Form_KeyDown(Object sender, KeyEventArgs e)
        {
            // Adds the key only once and leaves the existing entry alone on repeats. Keys without
            // a branch below, such as arrows, are still recorded here.
            if (pressedDownKeys[e.KeyCode] == null)
            {
                pressedDownKeys[e.KeyCode] = true;
            }

            // At most one branch matches, and each tests and sets its own flag, so onFormKeyDown
            // fires only on the change from up to down. A key with no branch sets no flag and
            // never reaches onFormKeyDown, but it still reaches onFormKeyPressed below.
            if (e.KeyCode == Keys.F1)
            {
                if (Key_F1_Down != true)
                {
                    Key_F1_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F2)
            {
                if (Key_F2_Down != true)
                {
                    Key_F2_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F3)
            {
                if (Key_F3_Down != true)
                {
                    Key_F3_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F4)
            {
                if (Key_F4_Down != true)
                {
                    Key_F4_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F5)
            {
                if (Key_F5_Down != true)
                {
                    Key_F5_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F6)
            {
                if (Key_F6_Down != true)
                {
                    Key_F6_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F7)
            {
                if (Key_F7_Down != true)
                {
                    Key_F7_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F8)
            {
                if (Key_F8_Down != true)
                {
                    Key_F8_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F9)
            {
                if (Key_F9_Down != true)
                {
                    Key_F9_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F10)
            {
                if (Key_F10_Down != true)
                {
                    Key_F10_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F11)
            {
                if (Key_F11_Down != true)
                {
                    Key_F11_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F12)
            {
                if (Key_F12_Down != true)
                {
                    Key_F12_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.ControlKey)
            {
                if (Key_Ctrl_Down != true)
                {
                    Key_Ctrl_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.ShiftKey)
            {
                if (Key_Shift_Down != true)
                {
                    Key_Shift_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.Menu)
            {
                if (Key_Alt_Down != true)
                {
                    Key_Alt_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.Home)
            {
                if (Key_Home_Down != true)
                {
                    Key_Home_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.Escape)
            {
                if (Key_Escape_Down != true)
                {
                    Key_Escape_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.Enter)
            {
                if (Key_Enter_Down != true)
                {
                    Key_Enter_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.Return)
            {
                if (Key_Return_Down != true)
                {
                    Key_Return_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.Space)
            {
                if (Key_Space_Down != true)
                {
                    Key_Space_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.Delete)
            {
                if (Key_Delete_Down != true)
                {
                    Key_Delete_Down = true;
                    OnKeyDown(sender, e);
                }
            }

            else if (e.KeyCode == Keys.A)
            {
                // Letter branches use the same pattern. Pressing B while A is held still fires
                // onFormKeyDown for B, because each key has its own flag.
                if (Key_A_Down != true)
                {
                    Key_A_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.B)
            {
                if (Key_B_Down != true)
                {
                    Key_B_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.C)
            {
                if (Key_C_Down != true)
                {
                    Key_C_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.D)
            {
                if (Key_D_Down != true)
                {
                    Key_D_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.E)
            {
                if (Key_E_Down != true)
                {
                    Key_E_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.F)
            {
                if (Key_F_Down != true)
                {
                    Key_F_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.G)
            {
                if (Key_G_Down != true)
                {
                    Key_G_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.H)
            {
                if (Key_H_Down != true)
                {
                    Key_H_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.I)
            {
                if (Key_I_Down != true)
                {
                    Key_I_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.J)
            {
                if (Key_J_Down != true)
                {
                    Key_J_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.K)
            {
                if (Key_K_Down != true)
                {
                    Key_K_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.L)
            {
                if (Key_L_Down != true)
                {
                    Key_L_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.M)
            {
                if (Key_M_Down != true)
                {
                    Key_M_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.N)
            {
                if (Key_N_Down != true)
                {
                    Key_N_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.O)
            {
                if (Key_O_Down != true)
                {
                    Key_O_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.P)
            {
                if (Key_P_Down != true)
                {
                    Key_P_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.Q)
            {
                if (Key_Q_Down != true)
                {
                    Key_Q_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.R)
            {
                if (Key_R_Down != true)
                {
                    Key_R_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.S)
            {
                if (Key_S_Down != true)
                {
                    Key_S_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.T)
            {
                if (Key_T_Down != true)
                {
                    Key_T_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.U)
            {
                if (Key_U_Down != true)
                {
                    Key_U_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.V)
            {
                if (Key_V_Down != true)
                {
                    Key_V_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.W)
            {
                if (Key_W_Down != true)
                {
                    Key_W_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.X)
            {
                if (Key_X_Down != true)
                {
                    Key_X_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.Y)
            {
                if (Key_Y_Down != true)
                {
                    Key_Y_Down = true;

                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.Z)
            {
                if (Key_Z_Down != true)
                {
                    Key_Z_Down = true;

                    OnKeyDown(sender, e);
                }
            }

            else if (e.KeyCode == Keys.D0)
            {
                // Top-row digits set only the D flags; a keypad digit goes to the NumPad branches
                // below, so the two copies of a digit are tracked independently.
                if (Key_D0_Down != true)
                {
                    Key_D0_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.D1)
            {
                if (Key_D1_Down != true)
                {
                    Key_D1_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.D2)
            {
                if (Key_D2_Down != true)
                {
                    Key_D2_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.D3)
            {
                if (Key_D3_Down != true)
                {
                    Key_D3_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.D4)
            {
                if (Key_D4_Down != true)
                {
                    Key_D4_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.D5)
            {
                if (Key_D5_Down != true)
                {
                    Key_D5_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.D6)
            {
                if (Key_D6_Down != true)
                {
                    Key_D6_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.D7)
            {
                if (Key_D7_Down != true)
                {
                    Key_D7_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.D8)
            {
                if (Key_D8_Down != true)
                {
                    Key_D8_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.D9)
            {
                if (Key_D9_Down != true)
                {
                    Key_D9_Down = true;
                    OnKeyDown(sender, e);
                }
            }

            else if (e.KeyCode == Keys.NumPad0)
            {
                // The NumPad0 to NumPad9 codes are reported only while the keypad produces digits;
                // with Num Lock off, those keys report navigation codes such as Home, which other
                // branches handle.
                if (Key_N0_Down != true)
                {
                    Key_N0_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.NumPad1)
            {
                if (Key_N1_Down != true)
                {
                    Key_N1_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.NumPad2)
            {
                if (Key_N2_Down != true)
                {
                    Key_N2_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.NumPad3)
            {
                if (Key_N3_Down != true)
                {
                    Key_N3_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.NumPad4)
            {
                if (Key_N4_Down != true)
                {
                    Key_N4_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.NumPad5)
            {
                if (Key_N5_Down != true)
                {
                    Key_N5_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.NumPad6)
            {
                if (Key_N6_Down != true)
                {
                    Key_N6_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.NumPad7)
            {
                if (Key_N7_Down != true)
                {
                    Key_N7_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.NumPad8)
            {
                if (Key_N8_Down != true)
                {
                    Key_N8_Down = true;
                    OnKeyDown(sender, e);
                }
            }
            else if (e.KeyCode == Keys.NumPad9)
            {
                if (Key_N9_Down != true)
                {
                    Key_N9_Down = true;
                    OnKeyDown(sender, e);
                }
            }

            // Runs after the flag update and after any onFormKeyDown call, for every KeyDown
            // without filtering, so this callback sees flags that already include the current key.
            if (onFormKeyPressed != null)
            {
                onFormKeyPressed(sender, e);
            }
        }

        /// <summary>
        /// This is the one place that forwards to onFormKeyDown, so the null check sits here rather
        /// than in every branch.
        /// </summary>
        private void OnKeyDown(Object sender, KeyEventArgs e)
        {
            if (onFormKeyDown != null)
            {
                onFormKeyDown(sender, e);
            }
        }

        /// <summary>
        /// Clears the state for the released key and then calls onFormKeyUp in every case. That
        /// includes keys with no flag and a key-up whose key-down was never seen, such as a key
        /// pressed before the form had focus.
        /// </summary>
        private void Form_KeyUp(Object sender, KeyEventArgs e)
        {
            // Remove on a key that is not present does nothing, so an unmatched key-up leaves the
            // table unchanged.
            pressedDownKeys.Remove(e.KeyCode);

            // Releasing a digit clears only the flag for the copy that was released. If both D5
            // and NumPad5 were held, releasing one leaves Key_5_Down true until the other is
            // released as well.
            if (e.KeyCode == Keys.Escape)
            {
                Key_Escape_Down = false;
            }
            else if (e.KeyCode == Keys.Enter)
            {
                Key_Enter_Down = false;
            }
            else if (e.KeyCode == Keys.Return)
            {
                Key_Return_Down = false;
            }
            else if (e.KeyCode == Keys.Space)
            {
                Key_Space_Down = false;
            }
            else if (e.KeyCode == Keys.Delete)
            {
                Key_Delete_Down = false;
            }
            else if (e.KeyCode == Keys.ControlKey)
            {
                Key_Ctrl_Down = false;
            }
            else if (e.KeyCode == Keys.ShiftKey)
            {
                Key_Shift_Down = false;
            }
            else if (e.KeyCode == Keys.Menu)
            {
                Key_Alt_Down = false;
            }
            else if (e.KeyCode == Keys.Home)
            {
                Key_Home_Down = false;
            }
            else if (e.KeyCode == Keys.A)
            {
                Key_A_Down = false;
            }
            else if (e.KeyCode == Keys.B)
            {
                Key_B_Down = false;
            }
            else if (e.KeyCode == Keys.C)
            {
                Key_C_Down = false;
            }
            else if (e.KeyCode == Keys.D)
            {
                Key_D_Down = false;
            }
            else if (e.KeyCode == Keys.E)
            {
                Key_E_Down = false;
            }
            else if (e.KeyCode == Keys.F)
            {
                Key_F_Down = false;
            }
            else if (e.KeyCode == Keys.G)
            {
                Key_G_Down = false;
            }
            else if (e.KeyCode == Keys.H)
            {
                Key_H_Down = false;
            }
            else if (e.KeyCode == Keys.I)
            {
                Key_I_Down = false;
            }
            else if (e.KeyCode == Keys.J)
            {
                Key_J_Down = false;
            }
            else if (e.KeyCode == Keys.K)
            {
                Key_K_Down = false;
            }
            else if (e.KeyCode == Keys.L)
            {
                Key_L_Down = false;
            }
            else if (e.KeyCode == Keys.M)
            {
                Key_M_Down = false;
            }
            else if (e.KeyCode == Keys.N)
            {
                Key_N_Down = false;
            }
            else if (e.KeyCode == Keys.O)
            {
                Key_O_Down = false;
            }
            else if (e.KeyCode == Keys.P)
            {
                Key_P_Down = false;
            }
            else if (e.KeyCode == Keys.Q)
            {
                Key_Q_Down = false;
            }
            else if (e.KeyCode == Keys.R)
            {
                Key_R_Down = false;
            }
            else if (e.KeyCode == Keys.S)
            {
                Key_S_Down = false;
            }
            else if (e.KeyCode == Keys.T)
            {
                Key_T_Down = false;
            }
            else if (e.KeyCode == Keys.U)
            {
                Key_U_Down = false;
            }
            else if (e.KeyCode == Keys.V)
            {
                Key_V_Down = false;
            }
            else if (e.KeyCode == Keys.W)
            {
                Key_W_Down = false;
            }
            else if (e.KeyCode == Keys.X)
            {
                Key_X_Down = false;
            }
            else if (e.KeyCode == Keys.Y)
            {
                Key_Y_Down = false;
            }
            else if (e.KeyCode == Keys.Z)
            {
                Key_Z_Down = false;
            }
            else if (e.KeyCode == Keys.F1)
            {
                Key_F1_Down = false;
            }
            else if (e.KeyCode == Keys.F2)
            {
                Key_F2_Down = false;
            }
            else if (e.KeyCode == Keys.F3)
            {
                Key_F3_Down = false;
            }
            else if (e.KeyCode == Keys.F4)
            {
                Key_F4_Down = false;
            }
            else if (e.KeyCode == Keys.F5)
            {
                Key_F5_Down = false;
            }
            else if (e.KeyCode == Keys.F6)
            {
                Key_F6_Down = false;
            }
            else if (e.KeyCode == Keys.F7)
            {
                Key_F7_Down = false;
            }
            else if (e.KeyCode == Keys.F8)
            {
                Key_F8_Down = false;
            }
            else if (e.KeyCode == Keys.F9)
            {
                Key_F9_Down = false;
            }
            else if (e.KeyCode == Keys.F10)
            {
                Key_F10_Down = false;
            }
            else if (e.KeyCode == Keys.F11)
            {
                Key_F11_Down = false;
            }
            else if (e.KeyCode == Keys.F12)
            {
                Key_F12_Down = false;
            }
            else if (e.KeyCode == Keys.D0)
            {
                Key_D0_Down = false;
            }
            else if (e.KeyCode == Keys.D1)
            {
                Key_D1_Down = false;
            }
            else if (e.KeyCode == Keys.D2)
            {
                Key_D2_Down = false;
            }
            else if (e.KeyCode == Keys.D3)
            {
                Key_D3_Down = false;
            }
            else if (e.KeyCode == Keys.D4)
            {
                Key_D4_Down = false;
            }
            else if (e.KeyCode == Keys.D5)
            {
                Key_D5_Down = false;
            }
            else if (e.KeyCode == Keys.D6)
            {
                Key_D6_Down = false;
            }
            else if (e.KeyCode == Keys.D7)
            {
                Key_D7_Down = false;
            }
            else if (e.KeyCode == Keys.D8)
            {
                Key_D8_Down = false;
            }
            else if (e.KeyCode == Keys.D9)
            {
                Key_D9_Down = false;
            }
            else if (e.KeyCode == Keys.NumPad0)
            {
                Key_N0_Down = false;
            }
            else if (e.KeyCode == Keys.NumPad1)
            {
                Key_N1_Down = false;
            }
            else if (e.KeyCode == Keys.NumPad2)
            {
                Key_N2_Down = false;
            }
            else if (e.KeyCode == Keys.NumPad3)
            {
                Key_N3_Down = false;
            }
            else if (e.KeyCode == Keys.NumPad4)
            {
                Key_N4_Down = false;
            }
            else if (e.KeyCode == Keys.NumPad5)
            {
                Key_N5_Down = false;
            }
            else if (e.KeyCode == Keys.NumPad6)
            {
                Key_N6_Down = false;
            }
            else if (e.KeyCode == Keys.NumPad7)
            {
                Key_N7_Down = false;
            }
            else if (e.KeyCode == Keys.NumPad8)
            {
                Key_N8_Down = false;
            }
            else if (e.KeyCode == Keys.NumPad9)
            {
                Key_N9_Down = false;
            }

            // Called after the flag is cleared, so the callback sees the key as already up.
            if(onFormKeyUp != null)
            {
                onFormKeyUp(sender, e);
            }
        }

        /// <summary>
        /// Joins the short names of the keys in pressedDownKeys with single spaces and no trailing
        /// space, and returns the empty string when nothing is held. The order follows Hashtable
        /// enumeration rather than press order, so pressing A and then Ctrl can give "Ctrl A".
        /// </summary>
        public string GetPressedKeyInfoString()
        {
            string infoString = string.Empty;

            if (pressedDownKeys.Count > 0)
            {
                int count = 0;
                // A key without a short name, such as NumPad1, contributes null, which string
                // concatenation treats as empty, so only its separator remains; holding NumPad1
                // and A could give " A".
                foreach (Keys key in pressedDownKeys.Keys)
                {
                    // count marks the position in the enumeration, and only the last key, at index
                    // Count - 1, is appended without a following space. With two keys, index 0
                    // adds its name plus a space and index 1 adds its name alone.
                    if (count == pressedDownKeys.Count - 1)
                    {
                        infoString += GetKeyShortName(key);
                    }
                    else
                    {
                        infoString += GetKeyShortName(key) + " ";
                    }

                    count++;
                }
            }

            return infoString;
        }

        /// <summary>
        /// Resets all tracked state without calling onFormKeyUp. Without it, a key released while
        /// the form is not receiving KeyUp stays flagged as down, and its next press does not reach
        /// onFormKeyDown because the flag check treats it as already held.
        /// </summary>
        public void ClearKeysStatus()
        {
            // Clearing the table means GetPressedKeyInfoString returns the empty string right
            // after this call.
            pressedDownKeys.Clear();

            Key_Escape_Down = false;
            Key_Enter_Down = false;
            Key_Return_Down = false;
            Key_Space_Down = false;
            Key_Delete_Down = false;
            Key_F1_Down = false;
            Key_F2_Down = false;
            Key_F3_Down = false;
            Key_F4_Down = false;
            Key_F5_Down = false;
            Key_F6_Down = false;
            Key_F7_Down = false;
            Key_F8_Down = false;
            Key_F9_Down = false;
            Key_F10_Down = false;
            Key_F11_Down = false;
            Key_F12_Down = false;
            Key_Ctrl_Down = false;
            Key_Shift_Down = false;
            Key_Alt_Down = false;
            Key_Home_Down = false;
            Key_A_Down = false;
            Key_B_Down = false;
            Key_C_Down = false;
            Key_D_Down = false;
            Key_E_Down = false;
            Key_F_Down = false;
            Key_G_Down = false;
            Key_H_Down = false;
            Key_I_Down = false;
            Key_J_Down = false;
            Key_K_Down = false;
            Key_L_Down = false;
            Key_M_Down = false;
            Key_N_Down = false;
            Key_O_Down = false;
            Key_P_Down = false;
            Key_Q_Down = false;
            Key_R_Down = false;
            Key_S_Down = false;
            Key_T_Down = false;
            Key_U_Down = false;
            Key_V_Down = false;
            Key_W_Down = false;
            Key_X_Down = false;
            Key_Y_Down = false;
            Key_Z_Down = false;
            Key_D0_Down = false;
            Key_D1_Down = false;
            Key_D2_Down = false;
            Key_D3_Down = false;
            Key_D4_Down = false;
            Key_D5_Down = false;
            Key_D6_Down = false;
            Key_D7_Down = false;
            Key_D8_Down = false;
            Key_D9_Down = false;
            Key_N0_Down = false;
            Key_N1_Down = false;
            Key_N2_Down = false;
            Key_N3_Down = false;
            Key_N4_Down = false;
            Key_N5_Down = false;
            Key_N6_Down = false;
            Key_N7_Down = false;
            Key_N8_Down = false;
            Key_N9_Down = false;
        }

        /// <summary>
        /// Shared by all instances and filled only by the static constructor. keyShortName_table
        /// maps boxed Keys to names, and shortName_key_table maps names back to boxed Keys.
        /// </summary>
        private static Hashtable keyShortName_table;
        private static Hashtable shortName_key_table;

    }
}
