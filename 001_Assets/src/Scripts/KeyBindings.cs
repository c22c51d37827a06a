/*
 * Turns keyboard state into one seat's PlayerCommand each frame. KeyBindings holds the keys for a
 * seat, and its Also field can chain a second table. Read reads the main table, then merges the
 * Also table into it: the main table's movement wins, and the one-shot flags are OR-ed together.
 * The static Suppressed flag blocks Read and Pressed but not PressedAlways, while
 * LaunchSplash.Covering blocks both single-key checks.
 */
using ALLATRO.Sim;
using LitMotion;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    /// <summary>Keys for one seat. Also, when set, is a second table read alongside this one,
    /// so either works.</summary>
    public sealed class KeyBindings
    {
        public Key Up, Down, Left, Right, Bomb, Trap, Melt, Extract;
        public KeyBindings Also;

        public static KeyBindings Wasd => new KeyBindings { Up = Key.W, Down = Key.S, Left = Key.A, Right = Key.D, Bomb = Key.Space, Trap = Key.Q, Melt = Key.LeftShift, Extract = Key.E };
        public static KeyBindings Arrows => new KeyBindings { Up = Key.UpArrow, Down = Key.DownArrow, Left = Key.LeftArrow, Right = Key.RightArrow, Bomb = Key.RightCtrl, Trap = Key.RightShift, Melt = Key.RightAlt, Extract = Key.Enter };
        /// <summary>
        /// Each preset property builds a new instance, so setting Also here changes only this copy,
        /// not later Wasd results.
        /// </summary>
        public static KeyBindings WasdAndArrows { get { var b = Wasd; b.Also = Arrows; return b; } }
    }
    public static class LocalInput
    {
        public static bool Suppressed = false;

        /// <summary>
        /// Clears the flag at the start of each play session so a stale true does not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => Suppressed = false;

        public static PlayerCommand Read(KeyBindings b)
        {
            var c = ReadOne(b);
            var a = b.Also;
            if (a == null || Suppressed)
                return c;
            var other = ReadOne(a);
            // The second table moves the seat only when the main one has no move; holding W and
            // LeftArrow yields Up.
            if (!c.HasMove && other.HasMove) { c.HasMove = true; c.Move = other.Move; }
            c.StruggleTap |= other.StruggleTap;
            c.PlaceBomb |= other.PlaceBomb;
            c.PlaceTrap |= other.PlaceTrap;
            c.Melt |= other.Melt;
            c.Extract |= other.Extract;
            return c;
        }

        static PlayerCommand ReadOne(KeyBindings b)
        {
            var c = new PlayerCommand { MeltIndex = -1 };
            var kb = Keyboard.current;
            if (kb == null || Suppressed)
                return c;
            // The else-if order gives Up precedence over Down, Left and Right when several are
            // held.
            if (kb[b.Up].isPressed) { c.HasMove = true; c.Move = Direction.Up; }
            else if (kb[b.Down].isPressed) { c.HasMove = true; c.Move = Direction.Down; }
            else if (kb[b.Left].isPressed) { c.HasMove = true; c.Move = Direction.Left; }
            else if (kb[b.Right].isPressed) { c.HasMove = true; c.Move = Direction.Right; }
            // Only a fresh press of a direction key counts as a tap; holding the key does not.
            c.StruggleTap = kb[b.Up].wasPressedThisFrame || kb[b.Down].wasPressedThisFrame || kb[b.Left].wasPressedThisFrame || kb[b.Right].wasPressedThisFrame;
            c.PlaceBomb = kb[b.Bomb].wasPressedThisFrame;
            c.PlaceTrap = kb[b.Trap].wasPressedThisFrame;
            c.Melt = kb[b.Melt].wasPressedThisFrame;
            c.MeltIndex = -1;
            c.Extract = kb[b.Extract].wasPressedThisFrame;
            return c;
        }

        public static bool Pressed(Key key)
        {
            var kb = Keyboard.current;
            return kb != null && !Suppressed && !LaunchSplash.Covering && kb[key].wasPressedThisFrame;
        }


        /// <summary>
        /// Ignores Suppressed but still waits for the splash to clear.
        /// </summary>
        public static bool PressedAlways(Key key)
        {
            var kb = Keyboard.current;
            return kb != null && !LaunchSplash.Covering && kb[key].wasPressedThisFrame;
        }
    }
}
