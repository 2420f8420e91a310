/*
 * Defines a rectangular map entity that carries four boolean flags from map data. While the scene
 * tracks no Player, it draws itself as a black box with a border whose colour mixes the enabled
 * flags, plus drifting grids of coloured icons, one pattern per flag. Update only advances a frame
 * counter, and RenderField turns that counter into a pixel drift. Across its early calls,
 * RenderField records which grid cells the icons occupy, then waits until the current cells match
 * the recorded ones closely enough before switching to an offset that repeats every spacing step.
 * Each icon is clipped to the entity bounds and, when style mask entities are tracked, further to
 * their mask slices read by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod.Entities;
using FMOD.Studio;

namespace Celeste.Mod.DsidesHelper
{
    /// <summary>
    /// Map entity registered under the given entity ID; Tracked makes instances findable through
    /// the scene Tracker. Within this class the four public flags only choose the border colour and
    /// which icon patterns are drawn.
    /// </summary>
    [CustomEntity("DsidesHelper/RefillCancelSpace")]
    [Tracked(false)]
    public class RefillCancelSpace : Entity
    {
        /// <summary>
        /// Set from map key NoDash; adds red to the border and enables the red chevron pattern,
        /// which drifts right and up.
        /// </summary>
        public bool DashRestrict;
        /// <summary>
        /// From NoDashRefill; adds blue to the border and enables blue triangles drifting up and
        /// left.
        /// </summary>
        public bool DashRefillRestrict;
        /// <summary>
        /// From NoCDashRefill; adds red and blue to the border and draws magenta triangles drifting
        /// straight up. During wrap capture its cells go into the same set as DashRefillRestrict's.
        /// </summary>
        public bool NoCDashRefill;
        /// <summary>
        /// From NoStaminaRefill; adds red and green to the border and draws yellow squares drifting
        /// straight down.
        /// </summary>
        public bool StaminaRefillRestrict;

        /// <summary>
        /// Entity size in pixels; map values of zero or less become 24, so both are always
        /// positive.
        /// </summary>
        private float width, height;
        /// <summary>
        /// When false, RenderField returns at once, so no cell capture or wrap check happens
        /// either.
        /// </summary>
        private bool draw = true;
        /// <summary>
        /// Frames counted by Update. RenderField scales it by Engine.DeltaTime into drift distance,
        /// and it is reset to 0 when wrapping turns on so the wrapped offset starts from zero.
        /// </summary>
        private int timer;

        /// <summary>
        /// Icon textures. Each may be null if its atlas lookup throws, and the code then uses a
        /// half size of 4 (an 8x8 box) and plain filled rectangles instead.
        /// </summary>
        private MTexture chevronTex, triangleTex, squareTex;

        // Wrap capture state
        private HashSet<string> initialChevronGrid = new HashSet<string>();
        /// <summary>
        /// Cells, as "gx:gy" strings, occupied by each icon pattern on the first RenderField call;
        /// both triangle patterns write into the triangle set.
        /// </summary>
        private HashSet<string> initialTriangleGrid = new HashSet<string>();
        private HashSet<string> initialSquareGrid = new HashSet<string>();
        /// <summary>
        /// Set after the first RenderField call has recorded the initial cells; nothing in this
        /// class clears it again.
        /// </summary>
        private bool initialPositionsCaptured = false;
        /// <summary>
        /// False until every recorded set is matched at least 60 percent by the current cells.
        /// Until then the drift grows without wrapping; afterwards it repeats every 15 pixels.
        /// </summary>
        private bool wrapAllowed = false;

        public RefillCancelSpace(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            // Draw order from the map's Depth value, default 0.
            Depth = data.Int("Depth", 0);

            // Robust draw parsing: if either "Draw" or "draw" exists, use it; otherwise default to true.
            this.draw = data.Bool("Draw", data.Bool("draw", true));

            // Each flag independently turns on one icon pattern and one border colour mix; any
            // combination may be set.
            DashRestrict = data.Bool("NoDash", false);
            DashRefillRestrict = data.Bool("NoDashRefill", false);
            NoCDashRefill = data.Bool("NoCDashRefill", false);
            StaminaRefillRestrict = data.Bool("NoStaminaRefill", false);

            // Non-positive sizes fall back to 24, so the bounds and hitbox are never empty or
            // inverted.
            width = data.Width <= 0 ? 24 : data.Width;
            height = data.Height <= 0 ? 24 : data.Height;

            // Hitbox sits at the entity position and truncates the float size to whole pixels.
            Collider = new Hitbox((int)width, (int)height, 0, 0);
            Collidable = true;

            // load textures
            try { chevronTex = GFX.Game["VivHelper/PlayerIndicator/chevron"]; } catch { chevronTex = null; }
            // A failed lookup leaves the field null rather than stopping construction.
            try { triangleTex = GFX.Game["VivHelper/PlayerIndicator/triangle"]; } catch { triangleTex = null; }
            try { squareTex = GFX.Game["VivHelper/PlayerIndicator/square"]; } catch { squareTex = null; }

            // Log raw keys + assigned values so they can be verified at runtime:
            Logger.Log("DSH:RefillCancel", $"Created RefillCancelSpace at {Position} size {width}x{height} Draw={draw} (raw Draw key present: {data.Has("Draw")}, raw draw key present: {data.Has("draw")}) NoDash={DashRestrict} NoDashRefill={DashRefillRestrict} NoStaminaRefill={StaminaRefillRestrict}");
        }

        /// <summary>
        /// Only counts frames; all movement is derived from this counter during rendering.
        /// </summary>
        public override void Update()
        {
            base.Update();
            timer++;
        }

        /// <summary>
        /// Because RenderField holds the capture and wrap logic, that state does not advance while
        /// a Player is present, though timer keeps counting in Update.
        /// </summary>
        public override void Render()
        {
            // skip drawing while a player is in the scene
            var player = Scene?.Tracker?.GetEntity<Player>();
            if (player != null)
                return;

            base.Render();
            RenderField();
        }

        /// <summary>
        /// Draws background, border and icon patterns in that order, so icons sit on top. It also
        /// runs the one-time cell capture and the wrap check, so each call can change animation
        /// state.
        /// </summary>
        public void RenderField()
        {
            if (!draw) return;

            // background and border
            Draw.Rect(X, Y, width, height, Color.Black);

            // Channels add up and are capped at 255. For example, NoDash plus NoStaminaRefill
            // gives (255,255,0) yellow, and no flags gives a black border on the black fill.
            int r = 0, g = 0, b = 0;
            if (DashRestrict) r = Math.Min(255, r + 255);
            if (DashRefillRestrict) b = Math.Min(255, b + 255);
            if (NoCDashRefill) { r = Math.Min(255, r + 255); b = Math.Min(255, b + 255); }
            if (StaminaRefillRestrict) { r = Math.Min(255, r + 255); g = Math.Min(255, g + 255); }

            Color borderColor = new Color(r, g, b);
            // Four 1-pixel strips just outside the box: top and bottom span width+2 to cover the
            // corners, while left and right span only the height.
            Draw.Rect(X - 1, Y - 1, width + 2, 1, borderColor);
            Draw.Rect(X - 1, Y + height, width + 2, 1, borderColor);
            Draw.Rect(X - 1, Y, 1, height, borderColor);
            Draw.Rect(X + width, Y, 1, height, borderColor);

            // Icons move 15 pixels per second and repeat every 15 pixels, so one wrap period is
            // one second of drift.
            const float drift = 15f;
            const float spacing = 15f;
            // Example: timer 90 at DeltaTime 1/60 gives travelPx 22.5 and offset 7.5. Because
            // timer counts frames and DeltaTime is read now, a changed frame step rescales the
            // whole distance at once.
            float travelPx = timer * Engine.DeltaTime * drift;
            float offset = travelPx % spacing;
            // before wrapping is allowed, shapes keep travelling without wrapping
            float drawOffset = wrapAllowed ? offset : Math.Min(travelPx, spacing * 1000f);

            // Integer bounds with the float position and size truncated; every icon is clipped to
            // this rectangle.
            Rectangle bounds = new Rectangle((int)X, (int)Y, (int)width, (int)height);

            // before wrapping: capture the initial positions once
            if (!initialPositionsCaptured)
            {
                // The first call records which cells each enabled pattern covers, using the
                // wrapped offset rather than drawOffset.
                var startChevronGrid = new HashSet<string>();
                var startTriangleGrid = new HashSet<string>();
                var startSquareGrid = new HashSet<string>();

                // Chevron cells come from a single row along the bottom edge, from left to right
                // inclusive.
                if (DashRestrict)
                {
                    // Half size of the icon, which keeps every icon centre at least this far
                    // inside the bounds.
                    int hw = (chevronTex != null) ? chevronTex.Width / 2 : 4;
                    int hh = (chevronTex != null) ? chevronTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw, bottom = bounds.Bottom - hh;
                    for (float x = left; x <= right; x += spacing)
                    {
                        Vector2 pos = new Vector2(x + offset, bottom - offset);
                        // Cell index is the distance from the bounds origin divided by spacing,
                        // then rounded. Example: a 24x24 box with 8x8 icons and offset 0 gives x
                        // at 4 and 19 with bottom 20, so the keys are "0:1" and "1:1".
                        int gridX = (int)System.Math.Round((pos.X - bounds.X) / spacing);
                        int gridY = (int)System.Math.Round((pos.Y - bounds.Y) / spacing);
                        startChevronGrid.Add($"{gridX}:{gridY}");
                    }
                }

                if (DashRefillRestrict)
                {
                    int hw = (triangleTex != null) ? triangleTex.Width / 2 : 4;
                    int hh = (triangleTex != null) ? triangleTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw;
                    float top = bounds.Y + hh, bottom = bounds.Bottom - hh;
                    // Triangle and square captures reach one spacing beyond each side, matching
                    // the loops that draw them.
                    for (float x = left - spacing; x <= right + spacing; x += spacing)
                    for (float y = top - spacing; y <= bottom + spacing; y += spacing)
                    {
                        // Moves up and left with the offset, as the blue triangles do when drawn.
                        Vector2 pos = new Vector2(x - offset, y - offset);
                        int gridX = (int)System.Math.Round((pos.X - bounds.X) / spacing);
                        int gridY = (int)System.Math.Round((pos.Y - bounds.Y) / spacing);
                        startTriangleGrid.Add($"{gridX}:{gridY}");
                    }
                }

                if (NoCDashRefill)
                {
                    int hw = (triangleTex != null) ? triangleTex.Width / 2 : 4;
                    int hh = (triangleTex != null) ? triangleTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw;
                    float top = bounds.Y + hh, bottom = bounds.Bottom - hh;
                    for (float x = left - spacing; x <= right + spacing; x += spacing)
                    for (float y = top - spacing; y <= bottom + spacing; y += spacing)
                    {
                        Vector2 pos = new Vector2(x, y - offset);
                        int gridX = (int)System.Math.Round((pos.X - bounds.X) / spacing);
                        int gridY = (int)System.Math.Round((pos.Y - bounds.Y) / spacing);
                        // Adds to the same triangle set, so cells that coincide with the other
                        // triangle pattern collapse into one key.
                        startTriangleGrid.Add($"{gridX}:{gridY}");
                    }
                }

                if (StaminaRefillRestrict)
                {
                    int hw = (squareTex != null) ? squareTex.Width / 2 : 4;
                    int hh = (squareTex != null) ? squareTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw;
                    float top = bounds.Y + hh, bottom = bounds.Bottom - hh;
                    for (float x = left - spacing; x <= right + spacing; x += spacing)
                    for (float y = top - spacing; y <= bottom + spacing; y += spacing)
                    {
                        // Squares move down, so the offset is added to y.
                        Vector2 pos = new Vector2(x, y + offset);
                        int gridX = (int)System.Math.Round((pos.X - bounds.X) / spacing);
                        int gridY = (int)System.Math.Round((pos.Y - bounds.Y) / spacing);
                        startSquareGrid.Add($"{gridX}:{gridY}");
                    }
                }

                // Sets are replaced, not merged; an unset flag leaves its set empty, and an empty
                // set later counts as a match.
                initialChevronGrid = startChevronGrid;
                initialTriangleGrid = startTriangleGrid;
                initialSquareGrid = startSquareGrid;
                initialPositionsCaptured = true;
            }
            else if (!wrapAllowed)
            {
                // Check whether current offset-based grids have overlapped the initial grids enough
                var currentChevronGrid = new HashSet<string>();
                // Until wrapping turns on, each later call rebuilds the same sets with the current
                // offset so they can be compared with the recorded ones.
                var currentTriangleGrid = new HashSet<string>();
                var currentSquareGrid = new HashSet<string>();

                if (DashRestrict)
                {
                    int hw = (chevronTex != null) ? chevronTex.Width / 2 : 4;
                    int hh = (chevronTex != null) ? chevronTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw, bottom = bounds.Bottom - hh;
                    for (float x = left; x <= right; x += spacing)
                    {
                        Vector2 pos = new Vector2(x + offset, bottom - offset);
                        int gridX = (int)System.Math.Round((pos.X - bounds.X) / spacing);
                        int gridY = (int)System.Math.Round((pos.Y - bounds.Y) / spacing);
                        currentChevronGrid.Add($"{gridX}:{gridY}");
                    }
                }

                if (DashRefillRestrict)
                {
                    int hw = (triangleTex != null) ? triangleTex.Width / 2 : 4;
                    int hh = (triangleTex != null) ? triangleTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw;
                    float top = bounds.Y + hh, bottom = bounds.Bottom - hh;
                    for (float x = left - spacing; x <= right + spacing; x += spacing)
                    for (float y = top - spacing; y <= bottom + spacing; y += spacing)
                    {
                        Vector2 pos = new Vector2(x - offset, y - offset);
                        int gridX = (int)System.Math.Round((pos.X - bounds.X) / spacing);
                        int gridY = (int)System.Math.Round((pos.Y - bounds.Y) / spacing);
                        currentTriangleGrid.Add($"{gridX}:{gridY}");
                    }
                }

                if (NoCDashRefill)
                {
                    int hw = (triangleTex != null) ? triangleTex.Width / 2 : 4;
                    int hh = (triangleTex != null) ? triangleTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw;
                    float top = bounds.Y + hh, bottom = bounds.Bottom - hh;
                    for (float x = left - spacing; x <= right + spacing; x += spacing)
                    for (float y = top - spacing; y <= bottom + spacing; y += spacing)
                    {
                        Vector2 pos = new Vector2(x, y - offset);
                        int gridX = (int)System.Math.Round((pos.X - bounds.X) / spacing);
                        int gridY = (int)System.Math.Round((pos.Y - bounds.Y) / spacing);
                        currentTriangleGrid.Add($"{gridX}:{gridY}");
                    }
                }

                if (StaminaRefillRestrict)
                {
                    int hw = (squareTex != null) ? squareTex.Width / 2 : 4;
                    int hh = (squareTex != null) ? squareTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw;
                    float top = bounds.Y + hh, bottom = bounds.Bottom - hh;
                    for (float x = left - spacing; x <= right + spacing; x += spacing)
                    for (float y = top - spacing; y <= bottom + spacing; y += spacing)
                    {
                        Vector2 pos = new Vector2(x, y + offset);
                        int gridX = (int)System.Math.Round((pos.X - bounds.X) / spacing);
                        int gridY = (int)System.Math.Round((pos.Y - bounds.Y) / spacing);
                        currentSquareGrid.Add($"{gridX}:{gridY}");
                    }
                }

                // Compute overlap fractions
                bool chevronOk = initialChevronGrid.Count == 0 || (initialChevronGrid.Count > 0 && FractionMatch(initialChevronGrid, currentChevronGrid) >= 0.6f);
                // An empty recorded set passes, so with no flags set wrapping turns on at the
                // second call. Otherwise at least 60 percent of the recorded keys must reappear;
                // for example, 3 of 4 keys gives 0.75 and passes.
                bool triangleOk = initialTriangleGrid.Count == 0 || (initialTriangleGrid.Count > 0 && FractionMatch(initialTriangleGrid, currentTriangleGrid) >= 0.6f);
                bool squareOk = initialSquareGrid.Count == 0 || (initialSquareGrid.Count > 0 && FractionMatch(initialSquareGrid, currentSquareGrid) >= 0.6f);

                if (chevronOk && triangleOk && squareOk)
                {
                    wrapAllowed = true;
                    // From the next call, travelPx and the wrapped offset restart from 0; this
                    // call still draws with the drawOffset computed above.
                    timer = 0;
                }
            }

            // draw each shape, through the style masks where there are any
            // Gather style mask entities and optionally their GetMaskSlices()
            {
                // Attempt to find StyleMaskHelper entities (ground masks)
                bool styleMaskAvailable = false;
                // The mask lookup runs on every RenderField call, and nothing is cached between
                // frames.
                System.Reflection.MethodInfo getMaskSlicesMethod = null;
                List<Entity> maskEntities = new List<Entity>();

                // Without a scene or tracker the mask list stays empty, and every sprite is drawn
                // clipped only to the bounds.
                if (Scene?.Tracker?.Entities != null)
                {
                    // Tracker.Entities maps each tracked type to its entity list. Only types under
                    // the style mask namespace prefix are collected, and a throwing inspection
                    // just skips that type.
                    foreach (var kv in Scene.Tracker.Entities)
                    {
                        // kv.Value is a List<Entity> of entities for this tracked type
                        var listType = kv.Key;
                        try
                        {
                            if (listType.FullName != null && listType.FullName.StartsWith("Celeste.Mod.StyleMaskHelper.Entities."))
                            {
                                foreach (var e in kv.Value)
                                {
                                    maskEntities.Add(e);
                                }
                            }
                        }
                        catch { /* ignore inspection errors */ }
                    }

                    // The method is looked up on the first collected entity's runtime type and
                    // then invoked on all of them. An entity of another type can fail the Invoke,
                    // which the lambda's try catches before skipping that entity.
                    if (maskEntities.Count > 0)
                    {
                        styleMaskAvailable = true;
                        // obtain the actual runtime type from one instance to reliably find the method
                        var any = maskEntities[0];
                        var anyType = any.GetType();
                        // Returns null when the type has no public method of that name, and the
                        // lambda then treats masks as unavailable.
                        getMaskSlicesMethod = anyType.GetMethod("GetMaskSlices");
                    }
                }

                // Helper local function (lambda) to compute visible sprite rects given an intended sprite rect
                Func<Rectangle, List<Rectangle>> getVisibleRectsForSprite = (spriteRect) =>
                {
                    // Start from the area of the refill space to avoid drawing outside the dash-refill area
                    var visibleList = new List<Rectangle>();

                    // spriteRect includes the icon's padding; intersect with halo bounds first
                    var spriteBoundsIntersected = Rectangle.Intersect(spriteRect, bounds);
                    // Example: an 8x8 sprite at (-3,-3) against bounds at (0,0) becomes the 5x5
                    // rect at (0,0); a sprite fully outside gives an empty list and is skipped.
                    if (spriteBoundsIntersected.IsEmpty) return visibleList;

                    // With no masks every in-bounds part of the sprite is drawn; with masks, only
                    // parts covered by some slice are drawn.
                    if (!styleMaskAvailable || getMaskSlicesMethod == null)
                    {
                        // No mask info: entire sprite bounds visible (clipped to halo bounds)
                        visibleList.Add(spriteBoundsIntersected);
                        return visibleList;
                    }

                    // For each mask entity, try to retrieve its mask slices and compute intersections
                    foreach (var me in maskEntities)
                    {
                        try
                        {
                            // Call GetMaskSlices(); expect IEnumerable of some struct with Position and Source fields
                            var maybeEnumerable = getMaskSlicesMethod.Invoke(me, null) as System.Collections.IEnumerable;
                            // A null result or a non-enumerable return value skips this entity.
                            if (maybeEnumerable == null) continue;

                            foreach (var slice in maybeEnumerable)
                            {
                                // Each slice is expected to be a struct/class with public fields 'Position' (Vector2) and 'Source' (Rectangle)
                                if (slice == null) continue;
                                var sliceType = slice.GetType();
                                var posField = sliceType.GetField("Position");
                                var sourceField = sliceType.GetField("Source");
                                // Slices are read by field name through reflection; a slice type
                                // lacking either public field is ignored.
                                if (posField == null || sourceField == null) continue;

                                // The casts need those fields to hold a Vector2 and a Rectangle;
                                // any failure is caught below and drops the rest of this entity's
                                // slices.
                                var pos = (Vector2)posField.GetValue(slice);
                                var source = (Rectangle)sourceField.GetValue(slice);

                                // Convert to mask rect in world coords
                                var maskRect = new Rectangle((int)Math.Floor(pos.X), (int)Math.Floor(pos.Y), source.Width, source.Height);

                                // Compute intersection of mask rect with original sprite bounds (spriteRect)
                                var inter = Rectangle.Intersect(spriteRect, maskRect);
                                // Only the slice's size comes from Source; its placement comes
                                // from Position, floored to whole pixels.
                                if (inter.IsEmpty) continue;

                                // Intersection might be split into multiple rects if source is non-contiguous, but here we output a single rect.
                                // Clip the intersection to the halo bounds as well.
                                var clipped = Rectangle.Intersect(inter, bounds);
                                // Each overlapping slice adds its own rect, so one sprite can
                                // yield several rects.
                                if (!clipped.IsEmpty)
                                    visibleList.Add(clipped);
                            }
                        }
                        catch
                        {
                            // If anything goes wrong reading masks for this entity, skip it.
                        }
                    }

                    // If no visible slices found, caller can decide to either skip drawing or fallback to sprite bounds.
                    return visibleList;
                };

                if (DashRestrict)
                {
                    // Red chevrons cover the whole grid, one spacing beyond each edge, so shifted
                    // icons still fill the box.
                    Color c = new Color(255, 0, 0);
                    int hw = (chevronTex != null) ? chevronTex.Width / 2 : 4;
                    int hh = (chevronTex != null) ? chevronTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw;
                    float top = bounds.Y + hh, bottom = bounds.Bottom - hh;

                    // Each x is mirrored across the box as bounds.X + bounds.Right - x; for a
                    // 24-wide box at X 0, x=4 maps to 20. Adding drawOffset to X and subtracting
                    // it from Y moves chevrons right and up.
                    for (float x = left - spacing; x <= right + spacing; x += spacing)
                    for (float y = top - spacing; y <= bottom + spacing; y += spacing)
                    {
                        // x and y are unshifted; the offset makes the shape float
                        Vector2 pos = new Vector2((bounds.X + bounds.Right - x) + drawOffset, y - drawOffset);

                        // sprite (padded) bounds for this icon
                        Rectangle spriteRect = new Rectangle((int)Math.Floor(pos.X - hw), (int)Math.Floor(pos.Y - hh), hw * 2, hh * 2);

                        // spriteRect is the full icon box centred on pos; it is clipped and masked
                        // before any pixel is drawn.
                        var visRects = getVisibleRectsForSprite(spriteRect);

                        // If no visible slices detected, skip drawing this instance
                        if (visRects.Count == 0) continue;

                        if (chevronTex != null)
                        {
                            // For each visible rect, draw only the corresponding sub-rectangle from the chevron texture
                            foreach (var vis in visRects)
                            {
                                // Compute source area within chevronTex: offset from spriteRect to vis rect
                                int relX = vis.Left - spriteRect.Left;
                                // relX and relY mark where the visible part starts inside the
                                // icon, so the source rect takes the same part of the texture from
                                // its atlas ClipRect. Source and destination have equal size, so
                                // texture pixels map 1:1.
                                int relY = vis.Top - spriteRect.Top;
                                Rectangle srcInTexture = new Rectangle(chevronTex.ClipRect.X + relX, chevronTex.ClipRect.Y + relY, vis.Width, vis.Height);

                                // The texture part is tinted with c and placed with a destination
                                // rectangle.
                                Draw.SpriteBatch.Draw(chevronTex.Texture.Texture_Safe, vis, srcInTexture, c);
                            }
                        }
                        else
                        {
                            // Without the texture, each visible part becomes a solid red
                            // rectangle.
                            foreach (var vis in visRects)
                            {
                                Draw.Rect(vis, c);
                            }
                        }
                    }
                }

                if (DashRefillRestrict)
                {
                    // Blue triangles subtract drawOffset from both coordinates, so they move up
                    // and left.
                    Color cTri = new Color(0, 0, 255);
                    int hw = (triangleTex != null) ? triangleTex.Width / 2 : 4;
                    int hh = (triangleTex != null) ? triangleTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw;
                    float top = bounds.Y + hh, bottom = bounds.Bottom - hh;

                    for (float x = left - spacing; x <= right + spacing; x += spacing)
                    for (float y = top - spacing; y <= bottom + spacing; y += spacing)
                    {
                        Vector2 pos = new Vector2(x - drawOffset, y - drawOffset);
                        Rectangle spriteRect = new Rectangle((int)Math.Floor(pos.X - hw), (int)Math.Floor(pos.Y - hh), hw * 2, hh * 2);
                        var visRects = getVisibleRectsForSprite(spriteRect);
                        if (visRects.Count == 0) continue;

                        if (triangleTex != null)
                        {
                            foreach (var vis in visRects)
                            {
                                int relX = vis.Left - spriteRect.Left;
                                int relY = vis.Top - spriteRect.Top;
                                Rectangle srcInTexture = new Rectangle(triangleTex.ClipRect.X + relX, triangleTex.ClipRect.Y + relY, vis.Width, vis.Height);
                                Draw.SpriteBatch.Draw(triangleTex.Texture.Texture_Safe, vis, srcInTexture, cTri);
                            }
                        }
                        else
                        {
                            foreach (var vis in visRects)
                            {
                                Draw.Rect(vis, cTri);
                            }
                        }
                    }
                }

                if (NoCDashRefill)
                {
                    // Magenta triangles reuse the triangle texture and move only upward; with both
                    // triangle flags set, two triangle patterns overlap in different colours.
                    Color cMag = new Color(255, 0, 255);
                    int hw = (triangleTex != null) ? triangleTex.Width / 2 : 4;
                    int hh = (triangleTex != null) ? triangleTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw;
                    float top = bounds.Y + hh, bottom = bounds.Bottom - hh;

                    for (float x = left - spacing; x <= right + spacing; x += spacing)
                    for (float y = top - spacing; y <= bottom + spacing; y += spacing)
                    {
                        Vector2 pos = new Vector2(x, y - drawOffset);
                        Rectangle spriteRect = new Rectangle((int)Math.Floor(pos.X - hw), (int)Math.Floor(pos.Y - hh), hw * 2, hh * 2);
                        var visRects = getVisibleRectsForSprite(spriteRect);
                        if (visRects.Count == 0) continue;

                        if (triangleTex != null)
                        {
                            foreach (var vis in visRects)
                            {
                                int relX = vis.Left - spriteRect.Left;
                                int relY = vis.Top - spriteRect.Top;
                                Rectangle srcInTexture = new Rectangle(triangleTex.ClipRect.X + relX, triangleTex.ClipRect.Y + relY, vis.Width, vis.Height);
                                Draw.SpriteBatch.Draw(triangleTex.Texture.Texture_Safe, vis, srcInTexture, cMag);
                            }
                        }
                        else
                        {
                            foreach (var vis in visRects)
                            {
                                Draw.Rect(vis, cMag);
                            }
                        }
                    }
                }

                if (StaminaRefillRestrict)
                {
                    // Yellow squares add drawOffset to y and move straight down.
                    Color cY = new Color(255, 255, 0);
                    int hw = (squareTex != null) ? squareTex.Width / 2 : 4;
                    int hh = (squareTex != null) ? squareTex.Height / 2 : 4;
                    float left = bounds.X + hw, right = bounds.Right - hw;
                    float top = bounds.Y + hh, bottom = bounds.Bottom - hh;

                    for (float x = left - spacing; x <= right + spacing; x += spacing)
                    for (float y = top - spacing; y <= bottom + spacing; y += spacing)
                    {
                        Vector2 pos = new Vector2(x, y + drawOffset);
                        Rectangle spriteRect = new Rectangle((int)Math.Floor(pos.X - hw), (int)Math.Floor(pos.Y - hh), hw * 2, hh * 2);
                        var visRects = getVisibleRectsForSprite(spriteRect);
                        if (visRects.Count == 0) continue;

                        if (squareTex != null)
                        {
                            foreach (var vis in visRects)
                            {
                                int relX = vis.Left - spriteRect.Left;
                                int relY = vis.Top - spriteRect.Top;
                                Rectangle srcInTexture = new Rectangle(squareTex.ClipRect.X + relX, squareTex.ClipRect.Y + relY, vis.Width, vis.Height);
                                Draw.SpriteBatch.Draw(squareTex.Texture.Texture_Safe, vis, srcInTexture, cY);
                            }
                        }
                        else
                        {
                            foreach (var vis in visRects)
                            {
                                Draw.Rect(vis, cY);
                            }
                        }
                    }
                }
            }
        }

        // Compute the screen-space clip rectangle using the current camera transform
        private Rectangle GetScreenClipRect(Rectangle worldClip, Matrix transform)
        {
            // Build camera matrix (EverythingRenderer) and screen transform
            var ren = Draw.Renderer as EverythingRenderer;
            // The camera matrix comes from Draw.Renderer only when it is an EverythingRenderer;
            // otherwise identity is used, and the result then ignores camera scroll.
            var cameraMatrix = ren != null ? ren.Camera.Matrix : Matrix.Identity;

            // Apply each transform
            Matrix matrix = transform * cameraMatrix * Engine.ScreenMatrix;
            
            // XNA multiplies row vectors, so the given transform applies first, then the camera,
            // then Engine.ScreenMatrix. All four corners are transformed because rotation or
            // flipping can make any of them an extreme.
            Vector2 p1 = Vector2.Transform(new Vector2(worldClip.Left,  worldClip.Top),    matrix);
            Vector2 p2 = Vector2.Transform(new Vector2(worldClip.Right, worldClip.Top),    matrix);
            Vector2 p3 = Vector2.Transform(new Vector2(worldClip.Left,  worldClip.Bottom), matrix);
            Vector2 p4 = Vector2.Transform(new Vector2(worldClip.Right, worldClip.Bottom), matrix);

            // Axis-aligned bounds of the transformed corners, later turned into whole pixels with
            // Floor on the corner and Ceiling on the size.
            float minX = Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
            float minY = Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
            float maxX = Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
            float maxY = Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));

            var screenRect = new Rectangle(
                (int)Math.Floor(minX),
                (int)Math.Floor(minY),
                (int)Math.Ceiling(maxX - minX),
                (int)Math.Ceiling(maxY - minY)
            );

            // Clamp to the Graphics.GraphicsDevice.Viewport
            var viewport = Engine.Graphics.GraphicsDevice.Viewport.Bounds;
            // Intersecting with the viewport keeps the rect on screen; an input that lies fully
            // off screen gives an empty rectangle.
            return Rectangle.Intersect(screenRect, viewport);
        }

        /// <summary>
        /// Fraction of a's keys that are also found in b, from 0 to 1. Only a's size is the
        /// denominator, so extra keys in b do not lower the score.
        /// </summary>
        private float FractionMatch(HashSet<string> a, HashSet<string> b)
        {
            // A null or empty recorded set scores 0, though RenderField treats an empty set as
            // passing before it gets here.
            if (a == null || a.Count == 0) return 0f;
            int inside = 0;
            // Example: a = {0:1, 1:1} and b = {1:1, 2:1} gives 1 of 2, which is 0.5 and falls
            // below the 0.6 threshold.
            foreach (var s in a) if (b.Contains(s)) inside++;
            return (float)inside / a.Count;
        }
    }
}
