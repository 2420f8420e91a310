// Runs the mod as the loader would, for one test: loads the stand-in mods, gives the module its
// settings and loads it, starts a map given as JSON, and steps frames with keys held.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DsidesHelper;
using Microsoft.Xna.Framework.Input;
using Monocle;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DsidesHelper.Tests;

public sealed class Harness : IDisposable
{
    /// <summary>
    /// Root is the nearest folder above the test output that holds everest.yaml.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Static, so GFX.LoadGame runs only once per test process and each later Harness skips it.
    /// </summary>
    private static bool contentLoaded;

    public DsideshelperModule Module { get; }
    public Level Level { get; private set; }
    public Player Player => Level.Tracker.GetEntity<Player>();
    /// <summary>
    /// MInput reads this set as the keyboard, and Hold and Release change it.
    /// </summary>
    public HashSet<Keys> Keys { get; } = new HashSet<Keys>();

    public Harness()
    {
        Assembly.Load("OtherMods");
        if (!contentLoaded)
        {
            GFX.LoadGame(Root, Path.Combine(Root, "stubs", "Content"));
            contentLoaded = true;
        }
        MInput.SimulatedKeys = Keys;
        // Update runs once so input state comes from this Harness's empty key set before any
        // frame.
        MInput.Update();
        // Started sounds and logged lines are cleared because tests count them from zero.
        Engine.FreezeTimer = 0f;
        Audio.Started.Clear();
        Logger.Lines.Clear();
        Module = new DsideshelperModule();
        Everest.LoadModule(Module);
    }

    /// <summary>A map of one room, 320 by 184, floor at y 160, spawn at (spawnX, 152), with the given entities (JSON objects).</summary>
    public static string Room(string entities, float spawnX = 24, string name = "a") =>
        "{\"name\":\"" + name + "\",\"x\":0,\"y\":0,\"width\":320,\"height\":184,\"spawns\":[[" + spawnX + ",160]]," +
        "\"solids\":[[0,160,320,24]],\"entities\":[" + entities + "]}";

    public Harness Start(params string[] rooms)
    {
        // Rooms are joined into one map. Calling Start again on the same Harness replaces Level,
        // as ModuleTests does.
        Level = Level.Start(MapData.Parse("{\"rooms\":[" + string.Join(",", rooms) + "]}"));
        return this;
    }

    /// <summary>
    /// Gives null when no such entity exists, which the portal test relies on.
    /// </summary>
    public T Get<T>() where T : Entity => Level.Entities.FindFirst<T>();

    public void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) Engine.Step();
    }

    public void Hold(params Keys[] keys) { foreach (Keys k in keys) Keys.Add(k); }
    public void Release(params Keys[] keys) { foreach (Keys k in keys) Keys.Remove(k); }

    public void Dispose()
    {
        // The module unloads, the scene is dropped and the keys are emptied. Input is updated once
        // more before the simulated keys are detached, so the next test starts with nothing held.
        Module.Unload();
        Engine.Scene = null;
        Keys.Clear();
        MInput.Update();
        MInput.SimulatedKeys = null;
    }

    private static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "everest.yaml"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }
}

/// <summary>Runs work on the one thread that owns the graphics device, as MonoGame needs.</summary>
public static class GraphicsThread
{
    /// <summary>
    /// Work for the graphics thread; Run adds to it and waits.
    /// </summary>
    private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
    private static Thread thread;

    public static void Run(Action action)
    {
        // The lock lets only one caller create the thread.
        lock (queue)
        {
            if (thread == null)
            {
                thread = new Thread(() =>
                {
                    // The device is created on this thread, which then runs each queued action in
                    // order for the rest of the process.
                    new Engine(320, 180).CreateDevice();
                    foreach (Action work in queue.GetConsumingEnumerable()) work();
                }) { IsBackground = true };
                thread.Start();
            }
        }
        Exception error = null;
        using ManualResetEventSlim done = new ManualResetEventSlim();
        queue.Add(() =>
        {
            // The exception is caught on the graphics thread so that thread keeps running. It is
            // rethrown to the caller only after done is set.
            try { action(); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        done.Wait();
        // The error is wrapped in AggregateException so the calling test fails with it.
        if (error != null) throw new AggregateException(error);
    }
}
