// Stand-in for the game engine's (Monocle) input: the keyboard state, which a run or a test can set,
// and the virtual buttons and axes read from it.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Monocle
{
    public static class MInput
    {
        public static KeyboardData Keyboard { get; } = new KeyboardData();
        /// <summary>When set, the keyboard is read from this set instead of the real device.</summary>
        public static HashSet<Keys> SimulatedKeys;
        internal static readonly List<VirtualInput> VirtualInputs = new List<VirtualInput>();
        public static bool Active = true;

        public static void Update()
        {
            Keyboard.PreviousState = Keyboard.CurrentState;
            Keyboard.CurrentState = SimulatedKeys != null ? new KeyboardState(SimulatedKeys.ToArray()) : Microsoft.Xna.Framework.Input.Keyboard.GetState();
            foreach (VirtualInput input in VirtualInputs.ToArray()) input.Update();
        }

        public class KeyboardData
        {
            public KeyboardState PreviousState;
            public KeyboardState CurrentState;

            public bool Check(Keys key) => Active && CurrentState.IsKeyDown(key);
            public bool Pressed(Keys key) => Active && CurrentState.IsKeyDown(key) && !PreviousState.IsKeyDown(key);
        }
    }

    public abstract class VirtualInput
    {
        /// <summary>
        /// Each instance joins the list that MInput.Update walks, and this stub has no way to take
        /// it off again, unlike Monocle, whose VirtualInput offers Deregister.
        /// </summary>
        protected VirtualInput() { MInput.VirtualInputs.Add(this); }
        public abstract void Update();
    }

    public class VirtualButton : VirtualInput
    {
        public List<Keys> Keys = new List<Keys>();
        public float BufferTime;
        private float bufferCounter;

        public VirtualButton(float bufferTime, params Keys[] keys)
        {
            BufferTime = bufferTime;
            Keys.AddRange(keys);
        }

        public bool Check => Keys.Any(MInput.Keyboard.Check);
        public bool Pressed => bufferCounter > 0f || Keys.Any(MInput.Keyboard.Pressed);

        public void ConsumeBuffer() => bufferCounter = 0f;

        public override void Update()
        {
            bufferCounter -= Engine.DeltaTime;
            if (Keys.Any(MInput.Keyboard.Pressed)) bufferCounter = BufferTime;
            else if (!Check) bufferCounter = 0f;
        }
    }

    public class VirtualIntegerAxis : VirtualInput
    {
        public Keys Negative;
        public Keys Positive;
        public int Value;

        public VirtualIntegerAxis(Keys negative, Keys positive)
        {
            Negative = negative;
            Positive = positive;
        }

        public override void Update()
        {
            bool neg = MInput.Keyboard.Check(Negative), pos = MInput.Keyboard.Check(Positive);
            Value = neg == pos ? 0 : pos ? 1 : -1;
        }
    }

    public class VirtualJoystick : VirtualInput
    {
        public Keys Up, Down, Left, Right;
        public Vector2 Value { get; private set; }

        public VirtualJoystick(Keys up, Keys down, Keys left, Keys right)
        {
            Up = up;
            Down = down;
            Left = left;
            Right = right;
        }

        public override void Update()
        {
            float x = (MInput.Keyboard.Check(Right) ? 1 : 0) - (MInput.Keyboard.Check(Left) ? 1 : 0);
            float y = (MInput.Keyboard.Check(Down) ? 1 : 0) - (MInput.Keyboard.Check(Up) ? 1 : 0);
            Value = new Vector2(x, y);
        }
    }
}
