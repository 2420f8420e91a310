// The start: does the mod loader's part for one map. Loads the stand-in mods, gives the module its
// settings and loads it, starts the map's first room, runs the frames in a window, holding the keys
// given for each span of frames, and prints what happens.
// Usage: Example MAP.json [--frames N] [--keys FROM-TO:Key,Key]... [--png FILE] [--room NAME] [--flag NAME] [--save-state FRAME] [--load-state FRAME]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DsidesHelper;
using Celeste.Mod.SpeedrunTool;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

/// <summary>
/// Drives one scripted run. Initialize loads content, the module and the map. Each Update then
/// presses the keys for that frame, steps the game, and logs entities and sounds that appeared
/// since the last frame.
/// </summary>
internal class ExampleGame : Engine
{
    private readonly string mapPath;
    private readonly string room;
    private readonly int frames;
    private readonly string pngPath;
    /// <summary>
    /// Each span holds its keys on every frame from From to To, with both ends included. For
    /// example, 0-10 holds them for 11 frames.
    /// </summary>
    private readonly List<(int From, int To, Keys[] Keys)> keySpans;
    private DsideshelperModule module;
    private Level level;
    /// <summary>
    /// The entities seen at the last Report. Report diffs the current entities against this set to
    /// print + and - lines.
    /// </summary>
    private HashSet<Entity> known = new HashSet<Entity>();
    /// <summary>
    /// Counts the Updates already finished. It is 0 during the first frame.
    /// </summary>
    private int frame;
    /// <summary>
    /// How many entries of Audio.Started have already been printed.
    /// </summary>
    private int heard;

    public ExampleGame(string mapPath, string room, int frames, string pngPath, List<(int, int, Keys[])> keySpans)
    {
        this.mapPath = mapPath;
        this.room = room;
        this.frames = frames;
        this.pngPath = pngPath;
        this.keySpans = keySpans;
        // Makes Update run once per draw instead of on a fixed 60 Hz clock. A run's length is then
        // set by its frame count, not by wall time.
        IsFixedTimeStep = false;
    }

    protected override void Initialize()
    {
        base.Initialize();
        // The loop below climbs toward the folder holding everest.yaml. It trims the trailing
        // slash first, because GetDirectoryName("a/b/") gives "a/b" back, which would keep the
        // loop in the same folder.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "everest.yaml"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        GFX.LoadGame(root, Path.Combine(root, "stubs", "Content"));
        // The returned module is kept so Update can unload it before exiting.
        module = Everest.LoadModule(new DsideshelperModule());
        MapData map = MapData.Load(mapPath);
        // Puts rooms named by --room first. If a matches and b does not, false.CompareTo(true) is
        // -1, so a sorts ahead. List.Sort is not stable, so the other rooms' order may change.
        if (room != null) map.Levels.Sort((a, b) => (b.Name == room).CompareTo(a.Name == room));
        // Starts with nothing held. Update replaces this set before every frame.
        MInput.SimulatedKeys = new HashSet<Keys>();
        level = Level.Start(map);
        // These flags are set after Level.Start has already loaded the first room.
        foreach (string flag in Program.Flags) level.Session.SetFlag(flag);
        // Prints the first room's entities as additions and records the sounds heard so far.
        Report();
    }

    protected override void Update(GameTime gameTime)
    {
        // Computed before base.Update so this frame sees the keys. Overlapping spans add their
        // keys together.
        MInput.SimulatedKeys = keySpans.Where(s => frame >= s.From && frame <= s.To).SelectMany(s => s.Keys).ToHashSet();
        base.Update(gameTime);
        // Incremented after the update, so save and load compare against finished frames. With
        // --save-state 60, the state is saved right after the 60th frame. The default of -1 never
        // matches.
        frame++;
        if (frame == Program.SaveStateFrame)
        {
            StateManager.SaveState(level);
            Console.WriteLine("state saved");
        }
        // If save and load name the same frame, the state is saved first and then loaded back.
        if (frame == Program.LoadStateFrame)
        {
            StateManager.LoadState(level);
            Console.WriteLine("state loaded");
        }
        Report();
        // The time shown is frame/60, so frame 90 prints 1.50s whatever the real elapsed time.
        if (frame % 60 == 0 || frame == frames)
        {
            Player player = level.Tracker.GetEntity<Player>();
            Console.WriteLine(player == null
                ? $"[{frame / 60f:0.00}s] room {level.Session.Level}: no player"
                : $"[{frame / 60f:0.00}s] room {level.Session.Level}: player at ({player.X:0},{player.Y:0}) speed ({player.Speed.X:0},{player.Speed.Y:0}) dashes {player.Dashes} stamina {player.Stamina:0.#}");
        }
        // The run ends once frame reaches frames. With --frames 0 it still runs one frame, then
        // exits without a status line, since frame == frames never holds.
        if (frame < frames) return;
        if (pngPath != null)
        {
            SaveFrame(pngPath);
            Console.WriteLine("saved " + pngPath);
        }
        module.Unload();
        Exit();
    }

    private void Report()
    {
        // Leaves out particle systems and bare Entity objects.
        HashSet<Entity> now = level.Entities.Where(e => !(e is ParticleSystem) && e.GetType() != typeof(Entity)).ToHashSet();
        foreach (Entity e in now.Except(known)) Console.WriteLine($"  + {e.GetType().Name} at ({e.X:0},{e.Y:0})");
        foreach (Entity e in known.Except(now)) Console.WriteLine($"  - {e.GetType().Name}");
        known = now;
        // Started is only appended to, so skipping the count already printed leaves just the new
        // events.
        foreach (FMOD.Studio.EventInstance e in Audio.Started.Skip(heard)) Console.WriteLine($"  sound {e.Path}{(e.Looping ? " (loop)" : "")}");
        heard = Audio.Started.Count;
    }
}

internal static class Program
{
    internal static readonly List<string> Flags = new List<string>();
    internal static int SaveStateFrame = -1, LoadStateFrame = -1;

    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Example MAP.json [--frames N] [--keys FROM-TO:Key,Key]... [--png FILE] [--room NAME] [--flag NAME] [--save-state FRAME] [--load-state FRAME]");
            return 2;
        }
        int frames = 300;
        string png = null, room = null;
        List<(int, int, Keys[])> spans = new List<(int, int, Keys[])>();
        // Starts at 1 because args[0] is the map. Unknown options are skipped. An option at the
        // end with no value makes args[++i] throw, and a bad number makes int.Parse throw.
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--frames": frames = int.Parse(args[++i]); break;
                case "--png": png = args[++i]; break;
                case "--room": room = args[++i]; break;
                case "--flag": Flags.Add(args[++i]); break;
                case "--save-state": SaveStateFrame = int.Parse(args[++i]); break;
                case "--load-state": LoadStateFrame = int.Parse(args[++i]); break;
                case "--keys":
                    // For example, "30-90:Right,C" gives from 30, to 90 and keys Right and C. Key
                    // names are matched without regard to case.
                    string[] parts = args[++i].Split(':');
                    string[] range = parts[0].Split('-');
                    spans.Add((int.Parse(range[0]), int.Parse(range[1]), parts[1].Split(',').Select(k => Enum.Parse<Keys>(k, true)).ToArray()));
                    break;
            }
        }
        // Loaded by name before the game is built. Assembly.Load throws if no assembly of that
        // name is found.
        Assembly.Load("OtherMods");
        using ExampleGame game = new ExampleGame(args[0], room, frames, png, spans);
        // Blocks until Update calls Exit. The using statement then disposes the game.
        game.Run();
        return 0;
    }
}
