/*
 * Moves one or more hazard spinners along the entity's node path, each shifted by its own time
 * offset, and draws them as sprites or dust graphics that kill the player on contact. The
 * constructor reads the map data, picks move and wait times, and builds the per-spinner parallel
 * lists and the trail particle types. Awake seeds the moving flags. Each Update advances one
 * shared clock and replays the path timeline from zero to place every spinner. It then detects the
 * start and end of each move to switch trails, colors and sounds, and rebuilds the circle
 * colliders that OnPlayer checks.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.DsidesHelper;

[CustomEntity("DsidesHelper/ReskinnableTrackSpinner")]
public class ReskinnableTrackSpinner : Entity
{
    /// <summary>
    /// Loop walks the nodes back and forth, reversing at either end. Teleport jumps from the last
    /// node back to node 0 and moves on to node 1 again, so the last-to-first leg is never
    /// travelled.
    /// </summary>
    private enum ReturnType
    {
        Loop,
        Teleport
    }
    
    /// <summary>
    /// Node 0 is the entity's own position; the map nodes follow, shifted into level space by the
    /// same offset.
    /// </summary>
    private readonly List<Vector2> nodes = [];

    /// <summary>
    /// Each of the lists below holds one entry per spinner, by the same index; only sprites is
    /// filled without dust and only dustGraphics with it.
    /// </summary>
    private readonly List<Sprite> sprites = [];

    private readonly List<ModDustGraphic> dustGraphics = [];

    /// <summary>
    /// Index into particleTrail and suffix of the sprite animations, advanced on each move start.
    /// </summary>
    private readonly List<int> colorIDs = [];

    /// <summary>
    /// True from a move start until its end; Update emits trail particles only while it is set.
    /// </summary>
    private readonly List<bool> trailStates = [];

    /// <summary>
    /// Set on the first detected move start, so the sound plays only from the second start on.
    /// </summary>
    private readonly List<bool> hasStartedStates = [];

    /// <summary>
    /// Seconds added to the shared clock for this spinner.
    /// </summary>
    private readonly List<float> offsetTimes = [];

    /// <summary>
    /// Moving state from the previous frame, compared each Update to catch move starts and ends.
    /// </summary>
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

    /// <summary>
    /// Shared clock in seconds; every spinner reads it plus its own offset.
    /// </summary>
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
        string spriteFolder = data.Attr("spriteFolder", "danger/MaxHelpingHand/starSpinner");
        dust = data.Bool("dust");
        easingName = data.Attr("easing", "SineInOut");
        smoothingName = data.Attr("smoothing", "Linear");
        string returnTypeName = data.Attr("returnType", "Loop");
        // "Loop" with fewer than three nodes becomes Teleport, "Teleport" stays Teleport, and any
        // other text falls back to Loop, all matched case-insensitively.
        returnType = (returnTypeName.Equals("Loop", StringComparison.OrdinalIgnoreCase) && nodes.Count < 3)
            ? ReturnType.Teleport
            : (returnTypeName.Equals("Teleport", StringComparison.OrdinalIgnoreCase) ? ReturnType.Teleport : ReturnType.Loop);
        startCenter = data.Bool("startCenter");
        // At least one spinner is always made, even for zero or negative input.
        amount = Math.Max(1, data.Int("amount", 1));
        // A value of -1 asks for automatic spacing, worked out below.
        spacing = data.Float("spacing", -1f);
        string speedName = data.Attr("speed", "Normal");
        // Custom reads both times from the data. Each named preset sets a fixed pair, and an
        // unknown name gets 0.4 s moving and 0.2 s waiting.
        if (speedName.Equals("Custom", StringComparison.OrdinalIgnoreCase))
        {
            moveTime = data.Float("moveTime", 0.3f);
            waitTime = data.Float("waitTime", 0.6f);
        }
        else
        {
            switch (speedName.ToLowerInvariant())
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
            // Comma-separated entries, each two hex colors joined by '|'. The entry count sets how
            // many colors the spinners cycle through and how many idle and spin animations each
            // sprite needs.
            string[] colorPairs = data.Attr("particleColors", "EA64B7|3EE852,67DFEA|E85351,EA582C|33BDE8").Split(',');
            particleTrail = new ParticleType[colorPairs.Length];
            for (int j = 0; j < colorPairs.Length; j++)
            {
                string[] colors = colorPairs[j].Split('|');
                // Each trail copies the star spinner trail particle and only swaps its two colors.
                particleTrail[j] = new ParticleType(StarTrackSpinner.P_Trail[0])
                {
                    Color = Calc.HexToColor(colors[0]),
                    Color2 = Calc.HexToColor(colors[1])
                };
            }
        }

        // Starts empty and is filled by UpdateCollider on the first Update.
        Collider = new ColliderList();
        Add(new PlayerCollider(OnPlayer));
        Add(new MirrorReflection());
        Depth = -50;
        // Without spacing, spinners spread evenly over one move-and-wait cycle. With Normal speed
        // and three spinners, (0.4 + 0.2) / 3 gives offsets of 0, 0.2 and 0.4 s.
        float timeSpacing = spacing == -1 ? (moveTime + waitTime) / Math.Max(1, amount) : spacing;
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
                Sprite sprite = new(GFX.Game, spriteFolder + "/");
                for (int l = 0; l < particleTrail.Length; l++)
                {
                    // For color l, spin{l} falls back into idle{l+1}, wrapping, so with three
                    // colors spin2 ends in idle0.
                    sprite.AddLoop($"idle{l}", $"idle{l}_", 0.08f);
                    sprite.Add($"spin{l}", $"spin{l}_", 0.06f, $"idle{(l + 1) % particleTrail.Length}");
                }

                sprite.CenterOrigin();
                // Neighbouring spinners start on different colors, with spinner k on color k
                // modulo the color count.
                sprite.Play("idle" + k % particleTrail.Length);
                Add(sprite);
                sprites.Add(sprite);
            }

            colorIDs.Add(k % particleTrail.Length);
            trailStates.Add(false);
            hasStartedStates.Add(false);
            offsetTimes.Add(k * timeSpacing);
            // Placeholder; Awake replaces it with the real state at the starting time.
            wasMovingLastFrame.Add(true);
        }

        // With startCenter and a path, the clock starts halfway through the first move's progress.
        elapsedTime = (startCenter && nodes.Count > 1) ? moveTime * 0.5f : 0f;
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        int count = dust ? dustGraphics.Count : sprites.Count;
        for (int i = 0; i < count; i++)
        {
            float time = elapsedTime + offsetTimes[i];
            // Seeding from the starting time keeps the first Update from reporting a start or end
            // that did not happen. A spinner already moving at load gets no start event for that
            // move.
            wasMovingLastFrame[i] = IsMoving(time);
        }
    }

    public override void Update()
    {
        base.Update();
        int count = dust ? dustGraphics.Count : sprites.Count;
        // With no spinners or a single node, nothing moves and the colliders are not rebuilt.
        if (count == 0 || nodes.Count <= 1)
        {
            return;
        }

        elapsedTime += Engine.DeltaTime;
        for (int i = 0; i < count; i++)
        {
            float time = elapsedTime + offsetTimes[i];
            // The path works in level space, while sprite and dust positions are offsets from the
            // entity, hence the subtraction.
            Vector2 positionAtTime = GetPositionAtTime(time);
            if (dust)
            {
                dustGraphics[i].Position = positionAtTime - Position;
            }
            else
            {
                sprites[i].Position = positionAtTime - Position;
            }

            bool moving = IsMoving(time);
            // Only a change between frames fires an event, so OnTrackStart and OnTrackEnd run once
            // per move.
            if (!wasMovingLastFrame[i] && moving)
            {
                OnTrackStart(i);
            }
            else if (wasMovingLastFrame[i] && !moving)
            {
                OnTrackEnd(i);
            }

            wasMovingLastFrame[i] = moving;
            // Particles go out at most once per 0.03 s interval at the spinner's level position,
            // spread 3 pixels each way.
            if (trailStates[i] && Scene != null && Scene.OnInterval(0.03f))
            {
                SceneAs<Level>().ParticlesBG.Emit(particleTrail[colorIDs[i]], 1, positionAtTime, Vector2.One * 3f);
            }
        }

        UpdateCollider();
    }

    /// <summary>
    /// Builds a fresh ColliderList of 6-pixel circles, one per spinner at its graphic's offset. It
    /// replaces the old list every frame so collisions follow the moved spinners.
    /// </summary>
    private void UpdateCollider()
    {
        ColliderList colliderList = new();
        int count = dust ? dustGraphics.Count : sprites.Count;
        for (int i = 0; i < count; i++)
        {
            // the actual offset to the spinner is sprite position + entity position
            Vector2 circleOffset = (dust ? Position + dustGraphics[i].Position : Position + sprites[i].Position) - Position;
            colliderList.Add(new Circle(6f, circleOffset.X, circleOffset.Y));
        }

        Collider = colliderList;
    }

    /// <summary>
    /// Advances the spinner's color cyclically (with three colors, 2 becomes 0) and plays the
    /// matching spin animation for sprites. It turns the trail on and, after the first start, plays
    /// the sound at the spinner; dust spinners stay silent. Out-of-range indices are ignored.
    /// </summary>
    public void OnTrackStart(int spinnerIndex)
    {
        int count = dust ? dustGraphics.Count : sprites.Count;
        if (spinnerIndex < 0 || spinnerIndex >= count)
        {
            return;
        }

        colorIDs[spinnerIndex]++;
        colorIDs[spinnerIndex] %= particleTrail.Length;
        if (!dust)
        {
            sprites[spinnerIndex].Play("spin" + colorIDs[spinnerIndex]);
        }

        Vector2 spinnerPosition = dust ? Position + dustGraphics[spinnerIndex].Position : Position + sprites[spinnerIndex].Position;
        if (hasStartedStates[spinnerIndex] && !dust)
        {
            Audio.Play(sound, spinnerPosition);
        }

        hasStartedStates[spinnerIndex] = true;
        trailStates[spinnerIndex] = true;
    }

    /// <summary>
    /// Turns the trail off for a valid index; color and animation are left as they are.
    /// </summary>
    public void OnTrackEnd(int spinnerIndex)
    {
        int count = dust ? dustGraphics.Count : sprites.Count;
        if (spinnerIndex >= 0 && spinnerIndex < count)
        {
            trailStates[spinnerIndex] = false;
        }
    }

    /// <summary>
    /// Replays the timeline from time zero: each leg is moveTime of travel followed by waitTime at
    /// the next node, walked in the order the return type sets. With 0.4 s moving and 0.2 s
    /// waiting, time 0.5 leaves 0.1 s after the first move, inside the wait, so the result is
    /// false. Time 0.7 lands 0.1 s into the second move, so the result is true. Negative times
    /// count as zero.
    /// </summary>
    private bool IsMoving(float time)
    {
        if (nodes.Count <= 1)
        {
            return false;
        }
        
        // Without waiting, the spinner always counts as moving, so no start or end events fire.
        if (waitTime <= 0)
        {
            return true;
        }
        float remaining = Math.Max(0f, time);
        int current = 0;
        int step = 1;
        while (true)
        {
            int next = current + step;
            if (next < 0 || next >= nodes.Count)
            {
                // Loop turns round at the end it reached.
                if (returnType == ReturnType.Loop)
                {
                    step *= -1;
                    next = current + step;
                }
                else
                {
                    current = 0;
                    step = 1;
                    next = 1;
                }
            }

            if (next < 0 || next >= nodes.Count)
            {
                current = 0;
                step = 1;
                next = 1;
            }
            else {
                if (remaining < moveTime)
                {
                    return true;
                }
                remaining -= moveTime;
                if (remaining < waitTime)
                {
                    return false;
                }
                remaining -= waitTime;
                current = next;
            }
        }
    }

    /// <summary>
    /// Walks the same timeline as IsMoving. It returns the node at rest during a wait, or an eased
    /// point between the two nodes of the current leg during travel. With nodes (0,0) and (100,0),
    /// Linear easing and moveTime 0.4, time 0.1 gives progress 0.25 and so (25,0).
    /// </summary>
    private Vector2 GetPositionAtTime(float time)
    {
        if (nodes.Count <= 1)
        {
            return Position;
        }

        float remaining = Math.Max(0f, time);
        int current = 0;
        int step = 1;
        while (true)
        {
            int next = current + step;
            if (next < 0 || next >= nodes.Count)
            {
                if (returnType == ReturnType.Loop)
                {
                    step *= -1;
                    next = current + step;
                }
                else
                {
                    current = 0;
                    step = 1;
                    next = 1;
                    continue;
                }
            }
            if (next < 0 || next >= nodes.Count)
            {
                current = 0;
                step = 1;
                next = 1;
            }
            else if (waitTime <= 0)
            {
                // With no wait, a zero moveTime puts the spinner on the next node at once.
                if (remaining < moveTime || moveTime <= 0f)
                {
                    float progress = (moveTime > 0f) ? (remaining / moveTime) : 1f;
                    float eased = ApplyEase(progress);
                    // Straight lines are used when smoothing is Linear or the path has fewer than
                    // four nodes; other smoothing names use the spline.
                    if (smoothingName == "Linear" || nodes.Count < 4)
                    {
                        return Vector2.Lerp(nodes[current], nodes[next], eased);
                    }

                    // The spline is always evaluated from the lower to the higher node index. A
                    // backward leg therefore flips the eased progress to run along the same curve
                    // in reverse.
                    if (current > next)
                    {
                        eased = 1f - eased;
                    }

                    int fromIndex = Math.Min(current, next);
                    int toIndex = Math.Max(current, next);
                    return InterpolateSmooth(fromIndex, toIndex, eased);
                }

                remaining -= moveTime;
                current = next;
            }
            else
            {
                if (remaining < moveTime)
                {
                    float progress = (moveTime > 0f) ? (remaining / moveTime) : 1f;
                    float eased = ApplyEase(progress);
                    if (smoothingName == "Linear" || nodes.Count < 4)
                    {
                        return Vector2.Lerp(nodes[current], nodes[next], eased);
                    }

                    if (current > next)
                    {
                        eased = 1f - eased;
                    }

                    int fromIndex = Math.Min(current, next);
                    int toIndex = Math.Max(current, next);
                    return InterpolateSmooth(fromIndex, toIndex, eased);
                }

                remaining -= moveTime;
                if (remaining < waitTime && waitTime > 0f)
                {
                    // During the wait, the spinner rests on the node it just reached.
                    return nodes[next];
                }

                remaining -= waitTime;
                current = next;
            }
        }
    }

    /// <summary>
    /// Evaluates a uniform Catmull-Rom segment from nodes[fromIndex] at t = 0 to nodes[toIndex] at
    /// t = 1, shaped by the nodes on either side. At the path ends the missing neighbour is
    /// mirrored through the end node, so node 0 uses 2 * node0 - node1 as its predecessor.
    /// </summary>
    private Vector2 InterpolateSmooth(int fromIndex, int toIndex, float t)
    {
        Vector2 before = (fromIndex <= 0) ? (2f * nodes[fromIndex] - nodes[fromIndex + 1]) : nodes[fromIndex - 1];
        Vector2 from = nodes[fromIndex];
        Vector2 to = nodes[toIndex];
        Vector2 after = (toIndex >= nodes.Count - 1) ? (2f * nodes[toIndex] - nodes[fromIndex]) : nodes[toIndex + 1];
        float t2 = t * t;
        float t3 = t2 * t;
        return 0.5f * ((2f * from) + (-before + to) * t + (2f * before - 5f * from + 4f * to - after) * t2 + (-before + 3f * from - 3f * to + after) * t3);
    }

    private float ApplyEase(float t)
    {
        // Progress is clamped to 0..1 before easing. Names are matched exactly, and any unknown
        // name falls back to SineInOut.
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

    /// <summary>
    /// Mirrored quartic: t = 0.25 gives 8 * 0.25^4 = 0.03125, and t = 0.75 gives 1 - 0.5^4 / 2 =
    /// 0.96875.
    /// </summary>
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
        // When several circles overlap the player, the last one in the list sets the push
        // direction; if none does, the entity's position is used.
        foreach (Collider circle in ((ColliderList)Collider).colliders)
        {
            if (player.Collider.Collide(circle))
            {
                from = circle.AbsolutePosition;
            }
        }

        // The spinner stops updating only when Die returns a result.
        if (player.Die(Calc.SafeNormalize(player.Position - from)) != null)
        {
            Active = false;
        }
    }
}
