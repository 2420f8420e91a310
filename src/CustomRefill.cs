/*
 * Refills the player's dash like a standard refill crystal and, when taken, triggers the platforms
 * its nodes are attached to. Each node becomes a StaticMoverNode that attaches to an overlapping
 * Solid or JumpThru, or to a template entity found by reflection. A LineRenderer draws a wavy line
 * from the refill to every node. On pickup the nodes trigger their platforms, and for that moment
 * a static FakeRiders map makes the GetPlayerRider hooks report the player as riding. With invert
 * set, nodes tint their platforms while the refill is spent, and the hooks report no rider for
 * tinted platforms; inside a template, a TemplateComponent's callbacks move the refill and its
 * children and pass status down to them.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Celeste.Mod.Entities;
using Celeste.Mod;

namespace Celeste.Mod.DsidesHelper;

/// <summary>
/// The attribute ties this class to the map entity name it carries, and the constructor reads that
/// entity's attributes.
/// </summary>
[CustomEntity("DsidesHelper/CustomRefill")]
public class CustomRefill : Entity
{
	/// <summary>
	/// Maps a platform to the player it should report as rider. An entry is written just before a
	/// node triggers its platform and is removed a frame later by FakeRiderRoutine. The map is
	/// shared by all refills, so the hooks see entries from any instance.
	/// </summary>
	private static readonly Dictionary<Platform, Player> FakeRiders = new Dictionary<Platform, Player>();
	/// <summary>
	/// Holds every refill in a scene; entries are added in Added and removed in Removed and
	/// SceneEnd.
	/// </summary>
	private static readonly List<CustomRefill> ActiveRefills = new List<CustomRefill>();
	/// <summary>
	/// Holds platforms a node tinted while rendering. The rider hooks return null for these, and
	/// CustomRefill.Render empties the set.
	/// </summary>
	private static readonly HashSet<Platform> PlatformsWithActiveTint = new HashSet<Platform>();
	/// <summary>
	/// Reflection cache for the template type and its members, filled once by ResolveTemplateTypes.
	/// Any entry may stay null when the type or member is absent, and callers check before using
	/// it.
	/// </summary>
	private static bool templateTypesResolved;
	private static Type templateBaseType;
	private static Type templatePropagationType;
	private static Type templateTriggerableType;
	private static PropertyInfo templateVirtLocProperty;
	private static MethodInfo templateGetChildrenMethod;
	private static MethodInfo templateGetChildrenOneArgMethod;

	private readonly bool twoDashes;
	private readonly bool oneUse;
	private readonly bool invert;
	private readonly bool templateOnly;
	/// <summary>
	/// Seconds until respawn, 2.5 by default; it is copied into respawnTimer on pickup.
	/// </summary>
	private readonly float respawnTime;
	private readonly string spritePath;
	private readonly List<Vector2> nodes = new List<Vector2>();
	private readonly List<StaticMoverNode> nodeMovers = new List<StaticMoverNode>();
	private readonly Color lineColor;
	private readonly bool attachToSolid;

	private Sprite sprite;
	private Sprite flash;
	private Image outline;
	private Wiggler wiggler;
	private LineRenderer lineRenderer;
	private BloomPoint bloom;
	private VertexLight light;
	private SineWave sine;
	private ParticleType pShatter;
	private ParticleType pRegen;
	private ParticleType pGlow;
	private Level level;
	private float respawnTimer;
	/// <summary>
	/// Whether the refill itself can be picked up. Collidable also depends on template status, so
	/// pickup state is kept here separately.
	/// </summary>
	private bool selfCollidable = true;
	/// <summary>
	/// True from pickup until Respawn; nodes draw their tint only while it is set.
	/// </summary>
	private bool used;
	/// <summary>
	/// Platforms of nodes while invert is set; filled and pruned by StaticMoverNode.Update and
	/// emptied on respawn.
	/// </summary>
	private readonly HashSet<Platform> invertedPlatforms = new HashSet<Platform>();
	/// <summary>
	/// Status pushed by a containing template through ChangeStatusCB; all three start false and
	/// only that callback sets them.
	/// </summary>
	private bool templateVisible;
	private bool templateCollidable;
	private bool templateActive;
	/// <summary>
	/// Guards EnsureChildrenCreated so node entities are built once, even if the refill is added to
	/// a scene again.
	/// </summary>
	private bool childrenCreated;
	/// <summary>
	/// Last absolute position reported by the template, used to turn new positions into movement
	/// deltas.
	/// </summary>
	private Vector2 templateOrigin;

	/// <summary>
	/// Hooks rider lookup on solids and jump-throughs. Unload must remove the same handlers, or
	/// they stay attached after the mod unloads.
	/// </summary>
	public static void Load()
	{
		On.Celeste.Solid.GetPlayerRider += OnSolidGetPlayerRider;
		On.Celeste.JumpThru.GetPlayerRider += OnJumpThruGetPlayerRider;
	}

	public static void Unload()
	{
		On.Celeste.Solid.GetPlayerRider -= OnSolidGetPlayerRider;
		On.Celeste.JumpThru.GetPlayerRider -= OnJumpThruGetPlayerRider;
	}

	public CustomRefill(EntityData data, Vector2 offset)
		: base(data.Position + offset)
	{
		twoDashes = data.Bool("twoDash");
		oneUse = data.Bool("oneUse");
		spritePath = data.Attr("sprite", "objects/riderrefill/");
		attachToSolid = data.Bool("attachToSolid", true);
		templateOnly = data.Bool("templateOnly");
		invert = data.Bool("invert");
		respawnTime = data.Float("respawnTime", 2.5f);
		lineColor = data.HexColor("lineColor", Color.Aqua * 0.8f);
		templateOrigin = Position;
		// Node positions are stored in level coordinates, matching Position.
		foreach (Vector2 node in data.Nodes)
		{
			nodes.Add(node + offset);
		}

		// A 16 by 16 pickup box centered on Position.
		Collider = new Hitbox(16f, 16f, -8f, -8f);
		base.Add(new PlayerCollider(OnPlayer));
		// Accepts the sprite path with or without a trailing slash, so both forms resolve to the
		// same idle, flash and outline frames.
		string spriteFolder = spritePath.EndsWith("/", StringComparison.Ordinal) ? spritePath : spritePath + "/";
		// Particle types follow the standard refill's, switching to the two-dash set when twoDash
		// is on.
		pShatter = (twoDashes ? Refill.P_ShatterTwo : Refill.P_Shatter);
		pRegen = (twoDashes ? Refill.P_RegenTwo : Refill.P_Regen);
		pGlow = (twoDashes ? Refill.P_GlowTwo : Refill.P_Glow);

		base.Add(outline = new Image(GFX.Game[spriteFolder + "outline"]));
		outline.CenterOrigin();
		outline.Visible = false;

		base.Add(sprite = new Sprite(GFX.Game, spriteFolder + "idle"));
		sprite.AddLoop("idle", "", 0.1f);
		sprite.Play("idle");
		sprite.CenterOrigin();

		base.Add(flash = new Sprite(GFX.Game, spriteFolder + "flash"));
		flash.Add("flash", "", 0.05f);
		flash.OnFinish = delegate { flash.Visible = false; };
		flash.CenterOrigin();

		// The wiggler value v scales both sprites by 1 + 0.2v, so v = 1 gives 1.2 times size and v
		// = -0.5 gives 0.9.
		base.Add(wiggler = Wiggler.Create(1f, 4f, delegate (float v)
		{
			sprite.Scale = (flash.Scale = Vector2.One * (1f + (v * 0.2f)));
		}));

		base.Add(new MirrorReflection());
		base.Add(bloom = new BloomPoint(0.8f, 16f));
		base.Add(light = new VertexLight(Color.White, 1f, 16, 48));
		base.Add(sine = new SineWave(0.6f));
		sine.Randomize();
		// Applies the randomized sine phase to the sprites before the first frame.
		UpdateY();
		// Depth -100 draws in front of the line renderer at -99.
		base.Depth = -100;
	}

	public override void Added(Scene scene)
	{
		base.Added(scene);
		level = SceneAs<Level>();
		ActiveRefills.Add(this);
		// Builds the node entities and line renderer before they are added below, which guarantees
		// lineRenderer is non-null at the Scene check.
		EnsureChildrenCreated();
		// Only adds children that are not already in a scene, so a second Added call does not add
		// them twice.
		foreach (StaticMoverNode nodeMover in nodeMovers)
		{
			if (nodeMover.Scene == null)
			{
				scene.Add(nodeMover);
			}
		}

		if (lineRenderer?.Scene == null)
		{
			scene.Add(lineRenderer);
		}
	}

	public override void Removed(Scene scene)
	{
		base.Removed(scene);
		// Only the line renderer is removed alongside the refill; node movers are removed by
		// DestroyCB, or remove themselves when their platform or template leaves.
		ActiveRefills.Remove(this);
		if (lineRenderer != null)
		{
			lineRenderer.RemoveSelf();
		}
	}

	public override void SceneEnd(Scene scene)
	{
		base.SceneEnd(scene);
		ActiveRefills.Remove(this);
	}

	public override void Update()
	{
		base.Update();
		// While respawnTimer counts down the refill is spent; glow particles are emitted only when
		// it isn't.
		if (respawnTimer > 0f)
		{
			respawnTimer -= Engine.DeltaTime;
			if (respawnTimer <= 0f)
			{
				Respawn();
			}
		}
		else if (base.Scene.OnInterval(0.1f))
		{
			level.ParticlesFG.Emit(pGlow, 1, Position, Vector2.One * 5f);
		}

		UpdateY();
		// The light fades toward 1 while the crystal shows and toward 0 while it is spent, at 4
		// per second, so a full fade takes 0.25 seconds; bloom follows at 80 percent.
		light.Alpha = Calc.Approach(light.Alpha, sprite.Visible ? 1f : 0f, 4f * Engine.DeltaTime);
		bloom.Alpha = light.Alpha * 0.8f;
		// Plays the flash overlay every two seconds while the crystal is visible, and its OnFinish
		// hides it again.
		if (base.Scene.OnInterval(2f) && sprite.Visible)
		{
			flash.Play("flash", restart: true);
			flash.Visible = true;
		}
	}

	public override void Render()
	{
		base.Render();
		// Empties the tint set that node renders fill, so a platform stays in it only until the
		// next refill render.
		PlatformsWithActiveTint.Clear();
	}

	/// <summary>
	/// Builds the component a template uses to drive this refill. It is not added to the refill's
	/// components, and all its work happens through the callbacks.
	/// </summary>
	internal Component CreateTemplateComponent()
	{
		return new TemplateComponent(this)
		{
			AddSelf = delegate (List<Entity> list)
			{
				list.Add(this);
			},
			SetOffsetCB = delegate (Vector2 ppos)
			{
				// Positions arrive absolute, so the delta from the last one is applied: an origin
				// of (100, 50) and a new value of (110, 50) move everything by (10, 0).
				Vector2 delta = ppos - templateOrigin;
				templateOrigin = ppos;
				MoveTemplate(delta);
			},
			RepositionCB = delegate (Vector2 newLoc, Vector2 liftspeed)
			{
				Vector2 delta = newLoc - templateOrigin;
				templateOrigin = newLoc;
				MoveTemplate(delta);
			},
			ChangeStatusCB = delegate (int vis, int col, int act)
			{
				// Each status value means unchanged when 0, on when 1, and off for anything else.
				if (vis != 0)
				{
					templateVisible = vis == 1;
				}

				if (col != 0)
				{
					templateCollidable = col == 1;
				}

				if (act != 0)
				{
					templateActive = act == 1;
				}

				UpdateTemplateStatus();
			},
			DestroyCB = delegate
			{
				// Removes the line renderer, every node and the refill itself.
				if (lineRenderer != null)
				{
					lineRenderer.RemoveSelf();
				}

				foreach (StaticMoverNode nodeMover in nodeMovers)
				{
					nodeMover.RemoveSelf();
				}

				RemoveSelf();
			}
		};
	}

	/// <summary>
	/// Creates one StaticMoverNode per node position plus the line renderer; nothing is added to a
	/// scene here, since Added does that.
	/// </summary>
	private void EnsureChildrenCreated()
	{
		if (childrenCreated)
		{
			return;
		}

		childrenCreated = true;
		foreach (Vector2 node in nodes)
		{
			StaticMoverNode m = new StaticMoverNode(this, node);
			nodeMovers.Add(m);
		}

		if (lineRenderer == null)
		{
			lineRenderer = new LineRenderer(this);
		}
	}

	private void MoveTemplate(Vector2 delta)
	{
		Position += delta;
		for (int i = 0; i < nodes.Count; i++)
		{
			nodes[i] += delta;
		}

		// Nodes attached to a platform skip the shift, because their static mover moves them with
		// the platform.
		foreach (StaticMoverNode nodeMover in nodeMovers)
		{
			if (nodeMover.AttachedPlatform == null)
			{
				nodeMover.Position += delta;
			}
		}

		if (lineRenderer != null)
		{
			lineRenderer.Position += delta;
		}
	}

	/// <summary>
	/// Combines template status with the refill's own state and copies the result to every node and
	/// the line renderer. Visible stays off when neither the sprite nor the outline shows.
	/// </summary>
	private void UpdateTemplateStatus()
	{
		Visible = templateVisible && (sprite.Visible || outline.Visible);
		Collidable = templateCollidable && selfCollidable;
		Active = templateActive;
		foreach (StaticMoverNode nodeMover in nodeMovers)
		{
			nodeMover.Visible = Visible;
			nodeMover.Collidable = Collidable;
			nodeMover.Active = Active;
		}

		if (lineRenderer != null)
		{
			lineRenderer.Visible = Visible;
			lineRenderer.Active = Active;
		}
	}

	/// <summary>
	/// Acts only on a spent refill. It restores depth -100 after the 8999 set in RefillRoutine and
	/// clears the inverted platforms.
	/// </summary>
	private void Respawn()
	{
		if (!selfCollidable)
		{
			used = false;
			ClearInvertedPlatforms();
			selfCollidable = true;
			sprite.Visible = true;
			outline.Visible = false;
			base.Depth = -100;
			wiggler.Start();
			Audio.Play((!twoDashes) ? "event:/game/general/diamond_return" : "event:/new_content/game/10_farewell/pinkdiamond_return", Position);
			level.ParticlesFG.Emit(pRegen, 16, Position, Vector2.One * 2f);
			Collidable = true;
		}
	}

	/// <summary>
	/// Bobs the crystal, flash and bloom up to 2 pixels up or down with the sine wave.
	/// </summary>
	private void UpdateY()
	{
		sprite.Y = flash.Y = bloom.Y = sine.Value * 2f;
	}

	private void OnPlayer(Player player)
	{
		// Proceeds only when the refill is available and UseRefill reports it took effect.
		if (selfCollidable && player.UseRefill(twoDashes))
		{
			Audio.Play((!twoDashes) ? "event:/game/general/diamond_touch" : "event:/new_content/game/10_farewell/pinkdiamond_touch", Position);
			Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
			selfCollidable = false;
			used = true;
			Collidable = false;
			base.Add(new Coroutine(RefillRoutine(player)));
			respawnTimer = respawnTime;
			// Each node triggers its platform with the player unless invert is set; in that case
			// the nodes only tint.
			foreach (StaticMoverNode nodeMover in nodeMovers)
			{
				if (!invert)
				{
					nodeMover.Trigger(player);
				}
			}
		}
	}

	/// <summary>
	/// Freezes briefly, waits a frame, then hides the crystal and drops it to depth 8999 so the
	/// outline draws behind most objects. After 0.05 seconds, shatter particles fly out at right
	/// angles to the player's speed direction.
	/// </summary>
	private IEnumerator RefillRoutine(Player player)
	{
		Celeste.Freeze(0.05f);
		yield return null;
		level.Shake(0.3f);
		sprite.Visible = (flash.Visible = false);
		if (!oneUse)
		{
			outline.Visible = true;
		}

		base.Depth = 8999;
		yield return 0.05f;
		float direction = player.Speed.Angle();
		level.ParticlesFG.Emit(pShatter, 5, Position, Vector2.One * 4f, direction - (float)Math.PI / 2f);
		level.ParticlesFG.Emit(pShatter, 5, Position, Vector2.One * 4f, direction + (float)Math.PI / 2f);
		SlashFx.Burst(Position, direction);
		// One-use refills leave the scene here, and no outline was shown for them.
		if (oneUse)
		{
			RemoveSelf();
		}
	}

	private void ClearInvertedPlatforms()
	{
		invertedPlatforms.Clear();
	}

	/// <summary>
	/// Tinted platforms report no rider, and a registered fake rider takes priority over the normal
	/// lookup.
	/// </summary>
	private static Player OnSolidGetPlayerRider(On.Celeste.Solid.orig_GetPlayerRider orig, Solid self)
	{
		if (PlatformsWithActiveTint.Contains(self))
		{
			return null;
		}

		if (FakeRiders.TryGetValue(self, out var value))
		{
			return value;
		}

		return orig(self);
	}

	/// <summary>
	/// Applies the same rule as for solids to jump-through platforms.
	/// </summary>
	private static Player OnJumpThruGetPlayerRider(On.Celeste.JumpThru.orig_GetPlayerRider orig, JumpThru self)
	{
		if (PlatformsWithActiveTint.Contains(self))
		{
			return null;
		}

		if (FakeRiders.TryGetValue(self, out var value))
		{
			return value;
		}

		return orig(self);
	}

	/// <summary>
	/// An entity placed at a node that finds a platform or template to follow, moves with it, and
	/// triggers it for the refill.
	/// </summary>
	private class StaticMoverNode : Entity
	{
		private readonly CustomRefill refill;
		private readonly Vector2 initialOffset;
		private readonly StaticMover staticMover;
		private Platform attachedPlatform;
		private Entity attachedTemplate;
		private Vector2 templateAttachOffset;

		public Platform AttachedPlatform => attachedPlatform;
		public Entity AttachedTemplate => attachedTemplate;

		public StaticMoverNode(CustomRefill refill, Vector2 worldPosition)
			: base(worldPosition)
		{
			this.refill = refill;
			initialOffset = Vector2.Zero;
			Position = worldPosition;
			// A 4 by 4 box centered on the node, used for the overlap checks in TryAttach.
			Collider = new Hitbox(4f, 4f, -2f, -2f);
			Visible = true;
			Collidable = true;
			staticMover = new StaticMover
			{
				SolidChecker = (Solid solid) => true,
				JumpThruChecker = (JumpThru jumpThru) => true,
				OnAttach = delegate (Platform platform)
				{
					attachedPlatform = platform;
					Position = GetPlatformAnchor(platform);
				},
				OnMove = delegate (Vector2 amount)
				{
					Position += amount;
				},
				OnShake = delegate (Vector2 amount)
				{
					Position += amount;
				}
			};
			Add(staticMover);
		}

		public override void Added(Scene scene)
		{
			base.Added(scene);
			// Template-only nodes drop the static mover and look for a template; nodes with
			// attachToSolid off drop it and never attach.
			if (refill.templateOnly)
			{
				Remove(staticMover);
			}
			else if (!refill.attachToSolid)
			{
				Remove(staticMover);
				return;
			}

			TryAttach();
		}

		public override void Update()
		{
			base.Update();
			// A template-attached node follows the template's virtual location plus its saved
			// offset, and removes itself from the refill once the template leaves the scene.
			if (attachedTemplate != null)
			{
				if (attachedTemplate.Scene == null)
				{
					refill.nodeMovers.Remove(this);
					RemoveSelf();
				}
				else
				{
					Position = GetTemplateVirtLoc(attachedTemplate) + templateAttachOffset;
				}
			}
			else
			{
				if (attachedPlatform == null)
				{
					// Keeps trying to attach each frame until a platform is found, which covers
					// platforms added after the node.
					TryAttach();
				}

				if (attachedPlatform != null)
				{
					// When the platform leaves the scene, the node drops its entries and removes
					// itself, so the line to it disappears.
					if (attachedPlatform.Scene == null)
					{
						refill.invertedPlatforms.Remove(attachedPlatform);
						refill.nodeMovers.Remove(this);
						RemoveSelf();
					}
					else
					{
						// Snaps back to the platform center every frame and refreshes the
						// platform's membership in invertedPlatforms from the invert setting.
						Position = GetPlatformAnchor(attachedPlatform);
						if (refill.invert)
						{
							refill.invertedPlatforms.Add(attachedPlatform);
						}
						else
						{
							refill.invertedPlatforms.Remove(attachedPlatform);
						}
					}
				}
			}

		}

		public override void Render()
		{
			base.Render();
			// Draws only while the refill is spent and the platform is marked inverted. It then
			// marks the platform for the rider hooks and covers its collider with the line color
			// at 35 percent, one depth in front of the platform.
			if (refill.used)
			{
				if (attachedPlatform != null)
				{
					if (refill.invertedPlatforms.Contains(attachedPlatform))
					{
						PlatformsWithActiveTint.Add(attachedPlatform);
						base.Depth = attachedPlatform.Depth - 1;
						Color tintColor = refill.lineColor * 0.35f;
						Vector2 absolutePosition = attachedPlatform.Collider.AbsolutePosition;
						Draw.Rect(absolutePosition.X, absolutePosition.Y, attachedPlatform.Collider.Width, attachedPlatform.Collider.Height, tintColor);
					}
				}
			}
		}

		public void Trigger(Player player)
		{
			// A template whose entity has left the scene is dropped, so later calls take the
			// platform path.
			if (attachedTemplate != null)
			{
				if (attachedTemplate.Scene == null)
				{
					attachedTemplate = null;
				}
				else
				{
					AuspiciousTemplateInterop.TriggerTemplateSelf(attachedTemplate, this);
				}
			}
			else
			{
				if (attachedPlatform == null)
				{
					TryAttach();
				}

				if (attachedPlatform != null)
				{
					// Registers the player as rider before TriggerPlatform, so platforms that ask
					// for a rider while triggering find the player.
					staticMover.Platform = attachedPlatform;
					RegisterFakeRider(player, attachedPlatform);
					staticMover.TriggerPlatform();
				}
			}
		}

		/// <summary>
		/// Picks the overlapping platform whose Position is nearest by squared distance, checking
		/// scene platforms and the Platform children of template entities. Overlap counts when
		/// CollideCheck passes or the collider bounds intersect, and template-only nodes attach to
		/// a template instead.
		/// </summary>
		private void TryAttach()
		{
			// Skips when already attached, when outside a scene, or when neither templateOnly nor
			// attachToSolid is set.
			if (attachedPlatform != null || base.Scene == null || !(refill.templateOnly || refill.attachToSolid))
			{
				return;
			}

			ResolveTemplateTypes(base.Scene);
			Platform platform = null;
			float nearestDistance = float.MaxValue;
			foreach (Entity entity in base.Scene.Entities)
			{
				// In template-only mode plain platforms are not considered, only template
				// entities.
				if (!refill.templateOnly && entity is Platform candidate)
				{
					bool overlaps = false;
					if (candidate.CollideCheck(this))
					{
						overlaps = true;
					}
					else if (candidate.Collider != null && Collider != null)
					{
						Rectangle platformBounds = candidate.Collider.Bounds;
						Rectangle nodeBounds = Collider.Bounds;
						if (platformBounds.Intersects(nodeBounds))
						{
							overlaps = true;
						}
					}

					if (!overlaps)
					{
						continue;
					}

					// Squared distance compares without a square root; a candidate 3 and 4 pixels
					// off scores 25.
					float distance = Vector2.DistanceSquared(Position, candidate.Position);
					if (distance >= nearestDistance)
					{
						continue;
					}

					nearestDistance = distance;
					platform = candidate;
					continue;
				}

				if (templateBaseType == null || !templateBaseType.IsInstanceOfType(entity))
				{
					continue;
				}

				IList templateChildren = GetTemplateChildren(entity, typeof(Platform));
				if (templateChildren == null)
				{
					continue;
				}

				foreach (object item in templateChildren)
				{
					if (!(item is Platform child))
					{
						continue;
					}

					if (refill.templateOnly)
					{
						float childDistance = Vector2.DistanceSquared(Position, child.Position);
						if (childDistance < nearestDistance)
						{
							nearestDistance = childDistance;
							platform = child;
						}

						continue;
					}

					bool childOverlaps = false;
					if (child.CollideCheck(this))
					{
						childOverlaps = true;
					}
					else if (child.Collider != null && Collider != null)
					{
						Rectangle childBounds = child.Collider.Bounds;
						Rectangle nodeBounds = Collider.Bounds;
						if (childBounds.Intersects(nodeBounds))
						{
							childOverlaps = true;
						}
					}

					if (childOverlaps)
					{
						float childDistance = Vector2.DistanceSquared(Position, child.Position);
						if (childDistance < nearestDistance)
						{
							nearestDistance = childDistance;
							platform = child;
						}
					}
				}
			}

			// Prefers the template that contains the refill; failing that, it takes the template
			// whose virtual location is nearest. The offset is saved so Update can follow it.
			if (refill.templateOnly)
			{
				Entity parentTemplate = AuspiciousTemplateInterop.GetParentTemplate(refill);
				if (parentTemplate != null)
				{
					attachedTemplate = parentTemplate;
					templateAttachOffset = Position - GetTemplateVirtLoc(parentTemplate);
				}
				else
				{
					Entity nearestTemplate = null;
					float nearestTemplateDistance = float.MaxValue;
					Vector2 nearestTemplateOffset = Vector2.Zero;
					foreach (Entity template in base.Scene.Entities)
					{
						if (templateBaseType != null && templateBaseType.IsInstanceOfType(template))
						{
							Vector2 templateVirtLoc = GetTemplateVirtLoc(template);
							float templateDistance = Vector2.DistanceSquared(Position, templateVirtLoc);
							if (templateDistance < nearestTemplateDistance)
							{
								nearestTemplateDistance = templateDistance;
								nearestTemplate = template;
								nearestTemplateOffset = Position - templateVirtLoc;
							}
						}
					}

					if (nearestTemplate != null)
					{
						attachedTemplate = nearestTemplate;
						templateAttachOffset = nearestTemplateOffset;
					}
				}

				return;
			}

			if (platform == null)
			{
				return;
			}

			// Points the static mover at the platform and runs OnAttach, which snaps the node to
			// the platform center.
			staticMover.Platform = platform;
			staticMover.OnAttach?.Invoke(platform);
			RegisterStaticMover(platform);
			attachedPlatform = platform;
		}

		/// <summary>
		/// Looks up the template type by full name across loaded assemblies once per process,
		/// because the flag is set before the search and a miss is not retried. It then falls back
		/// to scanning scene entities for that exact type, and then to matching GetChildren
		/// overloads by parameter count and first parameter type.
		/// </summary>
		private static void ResolveTemplateTypes(Scene scene)
		{
			if (templateTypesResolved)
			{
				return;
			}

			templateTypesResolved = true;
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach (Assembly assembly in assemblies)
			{
				templateBaseType = assembly.GetType("Celeste.Mod.auspicioushelper.Template", throwOnError: false);
				if (templateBaseType == null)
				{
					continue;
				}

				templateTriggerableType = assembly.GetType("Celeste.Mod.auspicioushelper.ITemplateTriggerable", throwOnError: false);
				templateVirtLocProperty = templateBaseType.GetProperty("virtLoc", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
				templatePropagationType = templateBaseType.GetNestedType("Propagation", BindingFlags.Public | BindingFlags.NonPublic);
				if (templatePropagationType != null)
				{
					templateGetChildrenMethod = templateBaseType.GetMethod("GetChildren", BindingFlags.Instance | BindingFlags.Public, null, new Type[2] { typeof(Type), templatePropagationType }, null);
				}

				templateGetChildrenOneArgMethod = templateBaseType.GetMethod("GetChildren", BindingFlags.Instance | BindingFlags.Public, null, new Type[1] { typeof(Type) }, null);
				break;
			}

			if (templateBaseType == null && scene != null)
			{
				foreach (Entity entity in scene.Entities)
				{
					Type type = entity.GetType();
					if (type.FullName == "Celeste.Mod.auspicioushelper.Template")
					{
						templateBaseType = type;
						templateVirtLocProperty = type.GetProperty("virtLoc", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
						templatePropagationType = type.GetNestedType("Propagation", BindingFlags.Public | BindingFlags.NonPublic);
						if (templatePropagationType != null)
						{
							templateGetChildrenMethod = type.GetMethod("GetChildren", BindingFlags.Instance | BindingFlags.Public, null, new Type[2] { typeof(Type), templatePropagationType }, null);
						}

						templateGetChildrenOneArgMethod = type.GetMethod("GetChildren", BindingFlags.Instance | BindingFlags.Public, null, new Type[1] { typeof(Type) }, null);
						break;
					}
				}
			}

			// Stops when both overloads are found or no template type is known; otherwise it scans
			// public instance methods for them.
			if ((templateGetChildrenMethod != null && templateGetChildrenOneArgMethod != null) || templateBaseType == null)
			{
				return;
			}

			MethodInfo[] methods = templateBaseType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
			foreach (MethodInfo methodInfo in methods)
			{
				if (methodInfo.Name == "GetChildren")
				{
					ParameterInfo[] parameters = methodInfo.GetParameters();
					if (parameters.Length == 2 && parameters[0].ParameterType == typeof(Type))
					{
						if (templateGetChildrenMethod == null)
						{
							templateGetChildrenMethod = methodInfo;
						}
					}
					else if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Type) && templateGetChildrenOneArgMethod == null)
					{
						templateGetChildrenOneArgMethod = methodInfo;
					}
				}
			}
		}

		/// <summary>
		/// Reads the template's virtLoc property when it exists and holds a Vector2, otherwise the
		/// entity's Position.
		/// </summary>
		private static Vector2 GetTemplateVirtLoc(Entity templateEntity)
		{
			if (templateVirtLocProperty == null)
			{
				return templateEntity.Position;
			}

			object value = templateVirtLocProperty.GetValue(templateEntity);
			if (value is Vector2 result)
			{
				return result;
			}

			return templateEntity.Position;
		}

		/// <summary>
		/// Prefers the two-argument GetChildren, passing the Propagation enum member with value 0.
		/// If that is missing or returns no list, it tries the one-argument form, and it returns
		/// null when neither exists.
		/// </summary>
		private static IList GetTemplateChildren(Entity templateEntity, Type childType)
		{
			if (templateGetChildrenMethod != null && templatePropagationType != null)
			{
				object value = Enum.ToObject(templatePropagationType, 0);
				if (templateGetChildrenMethod.Invoke(templateEntity, new object[2] { childType, value }) is IList result)
				{
					return result;
				}
			}

			if (templateGetChildrenOneArgMethod != null)
			{
				return templateGetChildrenOneArgMethod.Invoke(templateEntity, new object[1] { childType }) as IList;
			}

			return null;
		}

		private void RegisterStaticMover(Platform platform)
		{
			if (platform == null)
			{
				return;
			}

			staticMover.Platform = platform;
			staticMover.OnAttach?.Invoke(platform);
		}

		/// <summary>
		/// Returns the platform's center, so a platform at (40, 80) sized 32 by 8 gives (56, 84);
		/// without a platform the node keeps its position.
		/// </summary>
		private Vector2 GetPlatformAnchor(Platform platform)
		{
			if (platform == null)
			{
				return Position;
			}

			return platform.Position + new Vector2(platform.Width * 0.5f, platform.Height * 0.5f);
		}

		private void RegisterFakeRider(Player player, Platform platform)
		{
			if (player == null || platform == null)
			{
				return;
			}

			FakeRiders[platform] = player;
			Add(new Coroutine(FakeRiderRoutine(player, platform)));
		}

		/// <summary>
		/// Clears the entry one frame later, but only if it still names this player, so a newer
		/// registration on the same platform is kept.
		/// </summary>
		private IEnumerator FakeRiderRoutine(Player player, Platform platform)
		{
			yield return null;
			if (FakeRiders.TryGetValue(platform, out var fakeRider) && fakeRider == player)
			{
				FakeRiders.Remove(platform);
			}
		}
	}

	/// <summary>
	/// Carries the callbacks a template calls on the refill; its trigger, dash-hit and lift-speed
	/// calls forward to AuspiciousTemplateInterop with parent.
	/// </summary>
	private class TemplateComponent : Component
	{
		public Entity parent;

		public Action<Scene> AddTo;

		public Action<List<Entity>> AddSelf;

		public Action<Vector2, Vector2> RepositionCB;

		public Action<Vector2> SetOffsetCB;

		public Action<int, int, int> ChangeStatusCB;

		public Action<bool> DestroyCB;

		public bool ParentVisible = true;

		public bool ParentCollidable = true;

		public bool ParentActive = true;

		public TemplateComponent(Entity ent)
			: base(active: false, visible: false)
		{
			// Sets the component's Entity through reflection, so it points at the refill without
			// being added to its component list.
			typeof(Component).GetProperty("Entity", BindingFlags.Instance | BindingFlags.Public)?.SetValue(this, ent, null);
		}

		public void TriggerParent()
		{
			AuspiciousTemplateInterop.TriggerTemplate(parent, Entity);
		}

		public DashCollisionResults RegisterDashhit(Player p, Vector2 dir)
		{
			return AuspiciousTemplateInterop.RegisterDashhit(parent, p, dir);
		}

		public Vector2 getParentLiftspeed()
		{
			return AuspiciousTemplateInterop.GetTemplateLiftspeed(parent);
		}
	}

	/// <summary>
	/// Draws a wavy line from the refill's center to each node at depth -99, so the crystal at -100
	/// covers it.
	/// </summary>
	private class LineRenderer : Entity
	{
		private readonly CustomRefill refill;
		private readonly SineWave sine = new SineWave(0.5f);

		public LineRenderer(CustomRefill refill)
		{
			this.refill = refill;
			base.Depth = -99;
			sine.Randomize();
		}

		public override void Update()
		{
			base.Update();
			// The sine wave is not added as a component, so it advances only through this call.
			sine.Update();
		}

		public override void Render()
		{
			base.Render();
			if (refill.nodes.Count == 0 || refill.nodeMovers.Count == 0)
			{
				return;
			}

			foreach (StaticMoverNode nodeMover in refill.nodeMovers)
			{
				DrawSubtleSineLine(refill.Center, nodeMover.Position, refill.lineColor);
			}
		}

		/// <summary>
		/// Splits the line into segments of about 8 pixels, at least one, and offsets each point
		/// along the normal by amplitude times sin(2π times progress), giving one full wave that is
		/// zero at both ends. A 40-pixel line gives 5 segments and an offset of up to 2 pixels.
		/// </summary>
		private void DrawSubtleSineLine(Vector2 from, Vector2 to, Color color, float thickness = 2f)
		{
			Vector2 line = to - from;
			float length = line.Length();
			if (length <= 0f)
			{
				return;
			}

			Vector2 direction = line / length;
			Vector2 normal = Calc.Perpendicular(direction);
			int segments = Math.Max(1, (int)(length / 8f));
			float amplitude = sine.Value * 2f;
			Vector2 previous = from;
			for (int i = 1; i <= segments; i++)
			{
				float progress = (float)i / segments;
				Vector2 point = from + direction * (length * progress) + normal * (amplitude * (float)Math.Sin(progress * ((float)Math.PI * 2f)));
				Draw.Line(previous, point, color, thickness);
				previous = point;
			}
		}
	}
}
