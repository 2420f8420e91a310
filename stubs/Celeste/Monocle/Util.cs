// Stand-in for the game engine's (Monocle) helpers: Calc, Ease, Pooler and the timing components
// (Coroutine, Alarm, Tween, Wiggler, SineWave), all counting with Engine.DeltaTime.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Calc
    {
        public static Random Random = new Random();
        private static readonly Stack<Random> randomStack = new Stack<Random>();

        public static void PushRandom(int seed) { randomStack.Push(Random); Random = new Random(seed); }
        public static void PopRandom() { Random = randomStack.Pop(); }

        public static float Range(this Random random, float min, float max) => min + (float)random.NextDouble() * (max - min);
        public static Vector2 Range(this Random random, Vector2 min, Vector2 max) => min + new Vector2(random.NextFloat(), random.NextFloat()) * (max - min);
        public static float NextFloat(this Random random) => (float)random.NextDouble();
        public static T Choose<T>(this Random random, params T[] choices) => choices[random.Next(choices.Length)];

        public static float Approach(float val, float target, float maxMove) =>
            val <= target ? Math.Min(val + maxMove, target) : Math.Max(val - maxMove, target);

        public static Vector2 Approach(Vector2 val, Vector2 target, float maxMove)
        {
            if (maxMove == 0f || val == target) return val;
            Vector2 diff = target - val;
            if (diff.Length() < maxMove) return target;
            diff.Normalize();
            return val + diff * maxMove;
        }

        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static float Angle(this Vector2 vector) => (float)Math.Atan2(vector.Y, vector.X);
        public static float Angle(Vector2 from, Vector2 to) => (float)Math.Atan2(to.Y - from.Y, to.X - from.X);
        public static Vector2 AngleToVector(float angleRadians, float length) =>
            new Vector2((float)Math.Cos(angleRadians) * length, (float)Math.Sin(angleRadians) * length);
        public static Vector2 Perpendicular(this Vector2 vector) => new Vector2(-vector.Y, vector.X);
        public static Vector2 SafeNormalize(this Vector2 vec) => SafeNormalize(vec, Vector2.Zero);
        public static Vector2 SafeNormalize(this Vector2 vec, Vector2 ifZero) => vec == Vector2.Zero ? ifZero : Vector2.Normalize(vec);
        public static Vector2 Round(this Vector2 val) => new Vector2((float)Math.Round(val.X), (float)Math.Round(val.Y));

        public static Vector2 ClosestTo(this List<Vector2> list, Vector2 to)
        {
            Vector2 best = list[0];
            float dist = Vector2.DistanceSquared(best, to);
            foreach (Vector2 v in list)
            {
                float d = Vector2.DistanceSquared(v, to);
                if (d < dist) { dist = d; best = v; }
            }
            return best;
        }

        public static Color HexToColor(string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length < 6) return Color.White;
            int r = int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
            int g = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
            int b = int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
            int a = hex.Length >= 8 ? int.Parse(hex.Substring(6, 2), NumberStyles.HexNumber) : 255;
            return new Color(r, g, b, a);
        }
    }

    public static class Ease
    {
        public delegate float Easer(float t);

        public static readonly Easer SineIn = t => -(float)Math.Cos(MathHelper.PiOver2 * t) + 1f;
        public static readonly Easer SineOut = t => (float)Math.Sin(MathHelper.PiOver2 * t);
        public static readonly Easer SineInOut = t => -(float)Math.Cos(MathHelper.Pi * t) / 2f + 0.5f;
        public static readonly Easer QuadIn = t => t * t;
        public static readonly Easer QuadOut = Invert(QuadIn);
        public static readonly Easer QuadInOut = Follow(QuadIn, QuadOut);
        public static readonly Easer CubeIn = t => t * t * t;
        public static readonly Easer CubeOut = Invert(CubeIn);
        public static readonly Easer CubeInOut = Follow(CubeIn, CubeOut);
        public static readonly Easer QuintIn = t => t * t * t * t * t;
        public static readonly Easer QuintOut = Invert(QuintIn);
        public static readonly Easer QuintInOut = Follow(QuintIn, QuintOut);
        public static readonly Easer ExpoIn = t => (float)Math.Pow(2, 10 * (t - 1));
        public static readonly Easer ExpoOut = Invert(ExpoIn);
        public static readonly Easer ExpoInOut = Follow(ExpoIn, ExpoOut);
        public static readonly Easer BackIn = t => t * t * (2.70158f * t - 1.70158f);
        public static readonly Easer BackOut = Invert(BackIn);
        public static readonly Easer BackInOut = Follow(BackIn, BackOut);
        public static readonly Easer BigBackIn = t => t * t * (4f * t - 3f);
        public static readonly Easer BigBackOut = Invert(BigBackIn);
        public static readonly Easer BigBackInOut = Follow(BigBackIn, BigBackOut);
        public static readonly Easer ElasticIn = t => 1f - ElasticOut(1f - t);
        public static readonly Easer ElasticOut = t => t <= 0f ? 0f : t >= 1f ? 1f : (float)(Math.Pow(2, -10 * t) * Math.Sin((t * 10 - 0.75) * (2 * Math.PI / 3)) + 1);
        public static readonly Easer ElasticInOut = Follow(ElasticIn, ElasticOut);
        public static readonly Easer BounceOut = t =>
        {
            const float n = 7.5625f, d = 2.75f;
            if (t < 1 / d) return n * t * t;
            if (t < 2 / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
            if (t < 2.5 / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
            t -= 2.625f / d;
            return n * t * t + 0.984375f;
        };
        public static readonly Easer BounceIn = Invert(BounceOut);
        public static readonly Easer BounceInOut = Follow(BounceIn, BounceOut);

        public static Easer Invert(Easer easer) => t => 1f - easer(1f - t);
        public static Easer Follow(Easer first, Easer second) => t => t <= 0.5f ? first(t * 2f) / 2f : second(t * 2f - 1f) / 2f + 0.5f;
    }

    public class Pooler
    {
        private readonly Dictionary<Type, Stack<Entity>> pools = new Dictionary<Type, Stack<Entity>>();

        public T Create<T>() where T : Entity, new()
        {
            if (pools.TryGetValue(typeof(T), out Stack<Entity> stack) && stack.Count > 0) return (T)stack.Pop();
            return new T();
        }

        public void EntityRemoved(Entity entity)
        {
            // Every removed entity's type is pooled here and reused last in, first out, whereas
            // Monocle keeps pools only for types marked Pooled and hands them out in queue order.
            if (!pools.TryGetValue(entity.GetType(), out Stack<Entity> stack)) pools[entity.GetType()] = stack = new Stack<Entity>();
            stack.Push(entity);
        }
    }

    public class Coroutine : Component
    {
        public bool RemoveOnComplete = true;
        private readonly Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false)
        {
            enumerators.Push(functionCall);
            RemoveOnComplete = removeOnComplete;
        }

        public override void Update()
        {
            if (waitTimer > 0f)
            {
                waitTimer -= Engine.DeltaTime;
                return;
            }
            while (enumerators.Count > 0)
            {
                IEnumerator now = enumerators.Peek();
                if (!now.MoveNext())
                {
                    enumerators.Pop();
                    continue;
                }
                if (now.Current is int i) waitTimer = i;
                else if (now.Current is float f) waitTimer = f;
                else if (now.Current is IEnumerator inner) { enumerators.Push(inner); continue; }
                return;
            }
            Active = false;
            if (RemoveOnComplete) RemoveSelf();
        }
    }

    public class Alarm : Component
    {
        /// <summary>
        /// Only Oneshot exists here, whereas Monocle's Alarm also has Persist and Looping modes.
        /// </summary>
        public enum AlarmMode { Oneshot }

        public Action OnComplete;
        public AlarmMode Mode { get; private set; }
        public float Duration { get; private set; }
        public float TimeLeft { get; private set; }

        public Alarm() : base(false, false) { }

        public static Alarm Create(AlarmMode mode, Action onComplete, float duration = 1f, bool start = false)
        {
            Alarm alarm = new Alarm { Mode = mode, OnComplete = onComplete, Duration = duration };
            if (start) alarm.Start();
            return alarm;
        }

        public void Start() { Active = true; TimeLeft = Duration; }

        public override void Update()
        {
            TimeLeft -= Engine.DeltaTime;
            if (TimeLeft > 0f) return;
            TimeLeft = 0f;
            OnComplete?.Invoke();
            if (Mode == AlarmMode.Oneshot) RemoveSelf();
        }
    }

    public class Tween : Component
    {
        /// <summary>
        /// Only Oneshot exists here, whereas Monocle's Tween also offers Persist, Looping and yoyo
        /// modes.
        /// </summary>
        public enum TweenMode { Oneshot }

        public Ease.Easer Easer;
        public Action<Tween> OnUpdate;
        public Action<Tween> OnComplete;
        public TweenMode Mode { get; private set; }
        public float Duration { get; private set; }
        public float TimeLeft { get; private set; }
        public float Percent { get; private set; }
        public float Eased { get; private set; }

        public Tween() : base(false, false) { }

        public static Tween Create(TweenMode mode, Ease.Easer easer = null, float duration = 1f, bool start = false)
        {
            Tween tween = new Tween { Mode = mode, Easer = easer, Duration = duration };
            if (start) tween.Start();
            return tween;
        }

        public void Start()
        {
            TimeLeft = Duration;
            Eased = Percent = 0f;
            Active = true;
        }

        public override void Update()
        {
            TimeLeft -= Engine.DeltaTime;
            Percent = Math.Max(0f, TimeLeft) / Duration;
            Percent = 1f - Percent;
            Eased = Easer != null ? Easer(Percent) : Percent;
            OnUpdate?.Invoke(this);
            if (TimeLeft > 0f) return;
            OnComplete?.Invoke(this);
            switch (Mode)
            {
                case TweenMode.Oneshot: Active = false; RemoveSelf(); break;
            }
        }
    }

    public class Wiggler : Component
    {
        public float Value { get; private set; }
        public float Counter { get; private set; }
        private float sineCounter;
        private float increment;
        private float sineAdd;
        private Action<float> onChange;
        private bool removeSelfOnFinish;

        public Wiggler() : base(false, false) { }

        public static Wiggler Create(float duration, float frequency, Action<float> onChange = null, bool start = false, bool removeSelfOnFinish = false)
        {
            Wiggler wiggler = new Wiggler
            {
                increment = 1f / duration,
                sineAdd = MathHelper.TwoPi * frequency,
                onChange = onChange,
                removeSelfOnFinish = removeSelfOnFinish,
            };
            if (start) wiggler.Start();
            return wiggler;
        }

        public void Start()
        {
            Counter = 1f;
            sineCounter = 0f;
            Value = (float)Math.Sin(sineCounter);
            onChange?.Invoke(Value);
            Active = true;
        }

        public override void Update()
        {
            float dt = Engine.DeltaTime;
            sineCounter += sineAdd * dt;
            Counter -= increment * dt;
            if (Counter <= 0f)
            {
                Counter = 0f;
                Active = false;
                if (removeSelfOnFinish) RemoveSelf();
            }
            Value = (float)Math.Sin(sineCounter) * Counter;
            onChange?.Invoke(Value);
        }
    }

    public class SineWave : Component
    {
        public float Frequency;
        public float Rate = 1f;
        /// <summary>
        /// A plain property in this stub, so setting Counter leaves Value stale until the next
        /// Update, whereas Monocle's setter wraps the counter and recomputes Value at once.
        /// </summary>
        public float Counter { get; set; }
        public float Value { get; private set; }

        public SineWave(float frequency = 1f, float offset = 0f) : base(true, false)
        {
            Frequency = frequency;
            Counter = offset;
            Value = (float)Math.Sin(Counter);
        }

        public SineWave Randomize()
        {
            Counter = Calc.Random.NextFloat() * MathHelper.TwoPi * 2f;
            Value = (float)Math.Sin(Counter);
            return this;
        }

        public override void Update()
        {
            Counter += MathHelper.TwoPi * Frequency * Rate * Engine.DeltaTime;
            Value = (float)Math.Sin(Counter);
        }
    }
}
