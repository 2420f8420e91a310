using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.DsidesHelper;

[CustomEntity("DsidesHelper/CustomDashSwitch")]
    public class CustomDashSwitch : Solid
    {
        public enum Sides { Up, Down, Left, Right }

        public enum Style { A, B }

       

        private readonly Style style;
        private readonly bool persistent;
        private readonly bool allGates;
        private readonly string spriteName;

        private readonly Sides side;
        private readonly EntityID id;

        private Sprite sprite;

        private bool activated;
        private float cooldown;

        private Vector2 pressDirection;
        private Vector2 pressedTarget;
        private bool pressed;

        // node links
        private readonly List<Vector2> nodes = new List<Vector2>();

        // track which blocks have already been triggered to avoid infinite loops
        private readonly HashSet<CustomFallingBlock> triggeredBlocks = new HashSet<CustomFallingBlock>();

        // whether lines are still visible (hide after triggering)
        private bool linesVisible = true;

        public CustomDashSwitch(EntityData data, Vector2 offset, EntityID id)
            : base(data.Position + offset, 0, 0, true)
        {
            this.id = id;
            //  Parse Data 
            style = data.Enum("style", Style.A);
            persistent = data.Bool("persistent", false);
            allGates = data.Bool("allGates", false);
            spriteName = data.Attr("sprite", "default");

            side = ResolveSide(data);

            foreach (Vector2 node in data.Nodes)
            {
                nodes.Add(node + offset);
            }

            // setup Hitbox and Depth
            Depth = 0;
            Collider = CreateCollider(side);

            //  StaticMover for Solid Platform movement
            Add(new StaticMover());

            //  PlayerCollider to react to touch from any side
            Add(new PlayerCollider(OnPlayer));
            OnDashCollide = OnDashed;

            // Load sprite (sprite sets derived from default; map style to sprite set and transform by side)
            string dir = spriteName == "default" ? "objects/dashswitch/" : "objects/" + spriteName + "/";
            sprite = new Sprite(GFX.Game, dir);
            // choose sprite set with necessary defaults
            string setname = style == Style.B ? "red" : "grey";
            sprite.Add("idle", setname, 0f, 0);
            sprite.Add("hit", setname, 0.07f, "idle", new int[] { 0, 1, 2, 3, 4, 5, 6, 7 });
            sprite.Play("idle");

            sprite.Origin = new Vector2(sprite.Width / 2, sprite.Height);
            sprite.Position = Vector2.Zero;
            Add(sprite);

            // set collider/sprite and press direction per side using the selected visual
            switch (side)
            {
                case Sides.Up:
                    sprite.Position = new Vector2(8, 0);
                    sprite.Rotation = -(float)Math.PI / 2f;
                    pressedTarget = Position + Vector2.UnitY * -8;
                    pressDirection = -Vector2.UnitY;
                    break;

                case Sides.Down:
                    sprite.Position = new Vector2(8, 8);
                    sprite.Rotation = (float)Math.PI / 2f;
                    pressedTarget = Position + Vector2.UnitY * 8;
                    pressDirection = Vector2.UnitY;
                    break;

                case Sides.Left:
                    sprite.Position = new Vector2(0, 8);
                    sprite.Rotation = (float)Math.PI;
                    pressedTarget = Position + Vector2.UnitX * -8;
                    pressDirection = -Vector2.UnitX;
                    break;

                case Sides.Right:
                    sprite.Position = new Vector2(8, 8);
                    sprite.Rotation = 0f;
                    pressedTarget = Position + Vector2.UnitX * 8;
                    pressDirection = Vector2.UnitX;
                    break;
            }
        }

        // a persistent switch pressed before comes back pressed, and Update starts its blocks again
        public override void Added(Scene scene)
        {
            base.Added(scene);
            if (persistent && scene is Level level && level.Session.GetFlag("dashSwitch_" + id.Key))
            {
                activated = pressed = true;
                Position = pressedTarget;
            }
        }

        // постоянный Update для таймеров и триггера блоков
        public override void Update()
        {
            base.Update();
            if (cooldown > 0)
                cooldown -= Engine.DeltaTime;
            
            // if activated but blocks not yet triggered, trigger now (at end of frame)
            if (activated && linesVisible)
            {
                FindAndTriggerBlocks();
                linesVisible = false;
            }
        }

        //  Render for always drawing lines
        public override void Render()
        {
            base.Render();
            
            // draw lines if visible and has nodes
            if (!linesVisible || nodes.Count == 0)
                return;
            
            //  draw lines from switch to all nodes, line color depends on style
            Color lineColor = style == Style.B ? Color.Red * 0.8f : Color.Gray * 0.8f;
            
            foreach (Vector2 node in nodes)
            {
                //  draw from switch center to node center
                Draw.Line(Center, node, lineColor);
            }
        }

        // Player entry
        private void OnPlayer(Player player)
        {
            if (activated || cooldown > 0)
                return;

            if (player.DashDir == Vector2.Zero)
                return;

            // Activation without directional restriction
            Activate();
        }

        // dash through hitbox
        private DashCollisionResults OnDashed(Player player, Vector2 direction)
        {
            if (activated || cooldown > 0)
                return DashCollisionResults.NormalCollision;
            
            // if already pressed, accept any direction; otherwise only correct direction
            if (!pressed && direction != pressDirection)
                return DashCollisionResults.NormalCollision;
            
            Activate();
            return DashCollisionResults.NormalCollision;
        }

        // main logic for switch activation
        private void Activate()
        {
            if (activated)
                return;

            activated = true;
            pressed = true;
            cooldown = 0.12f;
            
            // hide lines after activation
            linesVisible = false;

            // Movement
            Position = pressedTarget;

            // animation
            sprite.Play("hit", true);

            //  sounds
            Audio.Play("event:/game/05_mirror_temple/button_activate", Position);
            Audio.Play("event:/game/general/dash_switch_activate", Position);

            // persistent
            if (persistent)
            {
                if (Scene is Level level)
                {
                    level.Session.SetFlag("dashSwitch_" + id.Key, true);
                }
            }

            // trigger falling blocks by finding entities nearby
            FindAndTriggerBlocks();
        }

        // find CustomFallingBlocks touched by node lines and trigger them
        private void FindAndTriggerBlocks()
        {
            if (Scene == null)
                return;

            // scan scene for CustomFallingBlock entities
            foreach (Entity entity in Scene.Entities)
            {
                if (entity is CustomFallingBlock block && !triggeredBlocks.Contains(block))
                {
                    // check if block's bounds intersect any node's hitbox (4-8-4)
                    foreach (Vector2 node in nodes)
                    {
                        // node hitbox in tile-grid coordinates: Rect(X-4, Y-4, 8, 8)
                        if (RectanglesOverlap(node, block))
                        {
                            block.TriggerFromDashSwitch();
                            triggeredBlocks.Add(block);
                            break;
                        }
                    }
                }
            }
        }

        // rectangle intersection using 4-8-4 convention (tile-grid aligned hitbox)
        private static bool RectanglesOverlap(Vector2 node, Entity entity)
        {
            Rectangle nodeRect = new Rectangle(
                (int)Math.Floor(node.X - 4),
                (int)Math.Floor(node.Y - 4),
                8,
                8
            );
            
            Rectangle entityRect = new Rectangle(
                (int)Math.Floor(entity.Left),
                (int)Math.Floor(entity.Top),
                (int)Math.Ceiling(entity.Width),
                (int)Math.Ceiling(entity.Height)
            );
            
            return nodeRect.Intersects(entityRect);
        }

     
        private static Collider CreateCollider(Sides side)
        {
            if (side == Sides.Up || side == Sides.Down)
                return new Hitbox(16, 8, -8, -4);

            return new Hitbox(8, 16, -4, -8);
        }

        // bool -> sides
        private static Sides ResolveSide(EntityData data)
        {
            if (data.Bool("ceiling", false))
                return Sides.Up;

            if (data.Bool("leftSide", false))
                return Sides.Left;

            // fallback
            return data.Enum("side", Sides.Down);
        }
    }
