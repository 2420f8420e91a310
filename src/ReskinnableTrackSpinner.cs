using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.DsidesHelper;

[CustomEntity("DsidesHelper/ReskinnableTrackSpinner")]
public class ReskinnableTrackSpinner : Entity
{
    private enum ReturnType
    {
        Loop,
        Teleport
    }
    
    private readonly List<Vector2> nodes = [];

    private readonly List<Sprite> sprites = [];

    private readonly List<ModDustGraphic> dustGraphics = [];

    private readonly List<int> colorIDs = [];

    private readonly List<bool> trailStates = [];

    private readonly List<bool> hasStartedStates = [];

    private readonly List<float> offsetTimes = [];

    private readonly List<bool> wasMovingLastFrame = [];

    private readonly string sound;

    private readonly ParticleType[] particleTrail;

    private readonly bool dust;

    private readonly bool startCenter;

    private readonly ReturnType returnType;

    private readonly string easingName;

    private readonly string smoothingName;

    private readonly float waitTime;

    private readonly float moveTime;

    private readonly int amount;

    private readonly float spacing;

    private float elapsedTime;

    public ReskinnableTrackSpinner(EntityData data, Vector2 offset)
        : base(data.Position + offset)
    {
        nodes.Add(Position);
        for (int i = 0; i < data.Nodes.Length; i++)
        {
            nodes.Add(data.Nodes[i] + offset);
        }

        sound = data.Attr("sound", "event:/game/05_mirror_temple/bladespinner_spin");
        string text = data.Attr("spriteFolder", "danger/MaxHelpingHand/starSpinner");
        dust = data.Bool("dust");
        easingName = data.Attr("easing", "SineInOut");
        smoothingName = data.Attr("smoothing", "Linear");
        string text2 = data.Attr("returnType", "Loop");
        returnType = ((text2.Equals("Loop", StringComparison.OrdinalIgnoreCase) && nodes.Count < 3)
            ? ReturnType.Teleport
            : (text2.Equals("Teleport", StringComparison.OrdinalIgnoreCase) ? ReturnType.Teleport : ReturnType.Loop));
        startCenter = data.Bool("startCenter");
        amount = Math.Max(1, data.Int("amount", 1));
        spacing = data.Float("spacing", -1f);
        string text3 = data.Attr("speed", "Normal");
        if (text3.Equals("Custom", StringComparison.OrdinalIgnoreCase))
        {
            moveTime = data.Float("moveTime", 0.3f);
            waitTime = data.Float("waitTime", 0.6f);
        }
        else
        {
            switch (text3.ToLowerInvariant())
            {
                case "slow":
                    moveTime = 0.9f;
                    waitTime = 0.3f;
                    break;
                case "fast":
                    moveTime = 0.3f;
                    waitTime = 0.6f;
                    break;
                default:
                    moveTime = 0.4f;
                    waitTime = 0.2f;
                    break;
            }
        }

        if (dust)
        {
            particleTrail = [DustStaticSpinner.P_Move];
        }
        else
        {
            string[] array = data.Attr("particleColors", "EA64B7|3EE852,67DFEA|E85351,EA582C|33BDE8").Split(',');
            particleTrail = new ParticleType[array.Length];
            for (int j = 0; j < array.Length; j++)
            {
                string[] array2 = array[j].Split('|');
                particleTrail[j] = new ParticleType(StarTrackSpinner.P_Trail[0])
                {
                    Color = Calc.HexToColor(array2[0]),
                    Color2 = Calc.HexToColor(array2[1])
                };
            }
        }

        Collider = new ColliderList();
        Add(new PlayerCollider(OnPlayer));
        Add(new MirrorReflection());
        Depth = -50;
        float num = spacing == -1 ? (moveTime + waitTime) / Math.Max(1, amount) : spacing;
        for (int k = 0; k < amount; k++)
        {
            if (dust)
            {
                ModDustGraphic dustGraphic = new(false, true){
                    Position = Vector2.Zero
                };
                Add(dustGraphic);
                dustGraphics.Add(dustGraphic);
            }
            else
            {
                Sprite sprite = new(GFX.Game, text + "/");
                for (int l = 0; l < particleTrail.Length; l++)
                {
                    sprite.AddLoop($"idle{l}", $"idle{l}_", 0.08f);
                    sprite.Add($"spin{l}", $"spin{l}_", 0.06f, $"idle{(l + 1) % particleTrail.Length}");
                }

                sprite.CenterOrigin();
                sprite.Play("idle" + k % particleTrail.Length);
                Add(sprite);
                sprites.Add(sprite);
            }

            colorIDs.Add(k % particleTrail.Length);
            trailStates.Add(false);
            hasStartedStates.Add(false);
            offsetTimes.Add(k * num);
            wasMovingLastFrame.Add(true);
        }

        elapsedTime = (startCenter && nodes.Count > 1) ? moveTime * 0.5f : 0f;
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        int num = dust ? dustGraphics.Count : sprites.Count;
        for (int i = 0; i < num; i++)
        {
            float num2 = elapsedTime + offsetTimes[i];
            wasMovingLastFrame[i] = IsMoving(num2);
        }
    }

    public override void Update()
    {
        base.Update();
        int num = dust ? dustGraphics.Count : sprites.Count;
        if (num == 0 || nodes.Count <= 1)
        {
            return;
        }

        elapsedTime += Engine.DeltaTime;
        for (int i = 0; i < num; i++)
        {
            float time = elapsedTime + offsetTimes[i];
            Vector2 positionAtTime = GetPositionAtTime(time);
            if (dust)
            {
                dustGraphics[i].Position = positionAtTime - Position;
            }
            else
            {
                sprites[i].Position = positionAtTime - Position;
            }

            bool num2 = IsMoving(time);
            if (!wasMovingLastFrame[i] && num2)
            {
                OnTrackStart(i);
            }
            else if (wasMovingLastFrame[i] && !num2)
            {
                OnTrackEnd(i);
            }

            wasMovingLastFrame[i] = num2;
            if (trailStates[i] && Scene != null && Scene.OnInterval(0.03f))
            {
                SceneAs<Level>().ParticlesBG.Emit(particleTrail[colorIDs[i]], 1, positionAtTime, Vector2.One * 3f);
            }
        }

        UpdateCollider();
    }

    private void UpdateCollider()
    {
        ColliderList colliderList = new();
        int num = dust ? dustGraphics.Count : sprites.Count;
        for (int i = 0; i < num; i++)
        {
            // the actual offset to the spinner is sprite position + entity position
            Vector2 vector = (dust ? Position + dustGraphics[i].Position : Position + sprites[i].Position) - Position;
            colliderList.Add(new Circle(6f, vector.X, vector.Y));
        }

        Collider = colliderList;
    }

    public void OnTrackStart(int spinnerIndex)
    {
        int num = dust ? dustGraphics.Count : sprites.Count;
        if (spinnerIndex < 0 || spinnerIndex >= num)
        {
            return;
        }

        colorIDs[spinnerIndex]++;
        colorIDs[spinnerIndex] %= particleTrail.Length;
        if (!dust)
        {
            sprites[spinnerIndex].Play("spin" + colorIDs[spinnerIndex]);
        }

        Vector2 vector = dust ? Position + dustGraphics[spinnerIndex].Position : Position + sprites[spinnerIndex].Position;
        if (hasStartedStates[spinnerIndex] && !dust)
        {
            Audio.Play(sound, vector);
        }

        hasStartedStates[spinnerIndex] = true;
        trailStates[spinnerIndex] = true;
    }

    public void OnTrackEnd(int spinnerIndex)
    {
        int num = dust ? dustGraphics.Count : sprites.Count;
        if (spinnerIndex >= 0 && spinnerIndex < num)
        {
            trailStates[spinnerIndex] = false;
        }
    }

    private bool IsMoving(float time)
    {
        if (nodes.Count <= 1)
        {
            return false;
        }
        
        if (waitTime <= 0)
        {
            return true;
        }
        float num = Math.Max(0f, time);
        int num2 = 0;
        int num3 = 1;
        while (true)
        {
            int num4 = num2 + num3;
            if (num4 < 0 || num4 >= nodes.Count)
            {
                if (returnType == ReturnType.Loop)
                {
                    num3 *= -1;
                    num4 = num2 + num3;
                }
                else
                {
                    num2 = 0;
                    num3 = 1;
                    num4 = 1;
                }
            }

            if (num4 < 0 || num4 >= nodes.Count)
            {
                num2 = 0;
                num3 = 1;
                num4 = 1;
            }
            else {
                if (num < moveTime)
                {
                    return true;
                }
                num -= moveTime;
                if (num < waitTime)
                {
                    return false;
                }
                num -= waitTime;
                num2 = num4;
            }
        }
    }

    private Vector2 GetPositionAtTime(float time)
    {
        if (nodes.Count <= 1)
        {
            return Position;
        }

        float num = Math.Max(0f, time);
        int num2 = 0;
        int num3 = 1;
        while (true)
        {
            int num4 = num2 + num3;
            if (num4 < 0 || num4 >= nodes.Count)
            {
                if (returnType == ReturnType.Loop)
                {
                    num3 *= -1;
                    num4 = num2 + num3;
                }
                else
                {
                    num2 = 0;
                    num3 = 1;
                    num4 = 1;
                    continue;
                }
            }
            if (num4 < 0 || num4 >= nodes.Count)
            {
                num2 = 0;
                num3 = 1;
                num4 = 1;
            }
            else if (waitTime <= 0)
            {
                if (num < moveTime || moveTime <= 0f)
                {
                    float time1 = (moveTime > 0f) ? (num / moveTime) : 1f;
                    float num5 = ApplyEase(time1);
                    if (smoothingName == "Linear" || nodes.Count < 4)
                    {
                        return Vector2.Lerp(nodes[num2], nodes[num4], num5);
                    }

                    if (num2 > num4)
                    {
                        num5 = 1f - num5;
                    }

                    int fromIndex = Math.Min(num2, num4);
                    int toIndex = Math.Max(num2, num4);
                    return InterpolateSmooth(fromIndex, toIndex, num5);
                }

                num -= moveTime;
                num2 = num4;
            }
            else
            {
                if (num < moveTime)
                {
                    float time2 = (moveTime > 0f) ? (num / moveTime) : 1f;
                    float num6 = ApplyEase(time2);
                    if (smoothingName == "Linear" || nodes.Count < 4)
                    {
                        return Vector2.Lerp(nodes[num2], nodes[num4], num6);
                    }

                    if (num2 > num4)
                    {
                        num6 = 1f - num6;
                    }

                    int fromIndex2 = Math.Min(num2, num4);
                    int toIndex2 = Math.Max(num2, num4);
                    return InterpolateSmooth(fromIndex2, toIndex2, num6);
                }

                num -= moveTime;
                if (num < waitTime && waitTime > 0f)
                {
                    return nodes[num4];
                }

                num -= waitTime;
                num2 = num4;
            }
        }
    }

    private Vector2 InterpolateSmooth(int fromIndex, int toIndex, float t)
    {
        Vector2 vector = ((fromIndex <= 0) ? (2f * nodes[fromIndex] - nodes[fromIndex + 1]) : nodes[fromIndex - 1]);
        Vector2 vector2 = nodes[fromIndex];
        Vector2 vector3 = nodes[toIndex];
        Vector2 vector4 = ((toIndex >= nodes.Count - 1) ? (2f * nodes[toIndex] - nodes[fromIndex]) : nodes[toIndex + 1]);
        float num = t * t;
        float num2 = num * t;
        return 0.5f * ((2f * vector2) + (-vector + vector3) * t + (2f * vector - 5f * vector2 + 4f * vector3 - vector4) * num + (-vector + 3f * vector2 - 3f * vector3 + vector4) * num2);
    }

    private float ApplyEase(float t)
    {
        t = Calc.Clamp(t, 0f, 1f);
        return easingName switch
        {
            "Linear" => t,
            "SineIn" => Ease.SineIn(t),
            "SineOut" => Ease.SineOut(t),
            "SineInOut" => Ease.SineInOut(t),
            "QuadIn" => Ease.QuadIn(t),
            "QuadOut" => Ease.QuadOut(t),
            "QuadInOut" => Ease.QuadInOut(t),
            "CubeIn" => Ease.CubeIn(t),
            "CubeOut" => Ease.CubeOut(t),
            "CubeInOut" => Ease.CubeInOut(t),
            "QuartIn" => QuartIn(t),
            "QuartOut" => QuartOut(t),
            "QuartInOut" => QuartInOut(t),
            "QuintIn" => Ease.QuintIn(t),
            "QuintOut" => Ease.QuintOut(t),
            "QuintInOut" => Ease.QuintInOut(t),
            "ExpoIn" => Ease.ExpoIn(t),
            "ExpoOut" => Ease.ExpoOut(t),
            "ExpoInOut" => Ease.ExpoInOut(t),
            "BackIn" => Ease.BackIn(t),
            "BackOut" => Ease.BackOut(t),
            "BackInOut" => Ease.BackInOut(t),
            "BigBackIn" => Ease.BigBackIn(t),
            "BigBackOut" => Ease.BigBackOut(t),
            "BigBackInOut" => Ease.BigBackInOut(t),
            "ElasticIn" => Ease.ElasticIn(t),
            "ElasticOut" => Ease.ElasticOut(t),
            "ElasticInOut" => Ease.ElasticInOut(t),
            "BounceIn" => Ease.BounceIn(t),
            "BounceOut" => Ease.BounceOut(t),
            "BounceInOut" => Ease.BounceInOut(t),
            _ => Ease.SineInOut(t),
        };
    }

    private static float QuartIn(float t)
    {
        return t * t * t * t;
    }

    private static float QuartOut(float t)
    {
        return 1f - (1f - t) * (1f - t) * (1f - t) * (1f - t);
    }

    private static float QuartInOut(float t)
    {
        if (!(t < 0.5f))
        {
            return 1f - (float)Math.Pow(-2f * t + 2f, 4.0) / 2f;
        }

        return 8f * t * t * t * t;
    }

    private void OnPlayer(Player player)
    {
        // The player is pushed away from the spinner that hit it.
        Vector2 from = Position;
        foreach (Collider circle in ((ColliderList)Collider).colliders)
        {
            if (player.Collider.Collide(circle))
            {
                from = circle.AbsolutePosition;
            }
        }

        if (player.Die(Calc.SafeNormalize(player.Position - from)) != null)
        {
            Active = false;
        }
    }
}
