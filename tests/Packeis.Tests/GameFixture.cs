using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Packeis.Tests
{
    /// <summary>
    /// Runs one PEGame, as Program.Main does, on its own thread until the main menu shows. Run
    /// executes test code on the game thread between two frames.
    /// </summary>
    public class GameFixture : IDisposable
    {
        public static readonly string Storage = Directory.CreateTempSubdirectory("packeis").FullName;
        /// <summary>
        /// The platform's list of pressed keys, which Keyboard.GetState reads; the game's
        /// platform sets it, so it is read once the game runs.
        /// </summary>
        public static List<Keys> PressedKeys => (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        /// <summary>
        /// A field of the object's class or of one of its base classes, whatever its access.
        /// </summary>
        public static FieldInfo Field(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }
        private readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();
        private readonly Thread thread;
        private volatile Exception failure;

        public PEGame Game { get; private set; }

        public GameFixture()
        {
            Environment.SetEnvironmentVariable("PACKEIS_STORAGE", Storage);
            thread = new Thread(() =>
            {
                try
                {
                    Game = new PEGame();
                    Game.Components.Add(new Pump(Game, actions));
                    Game.Run();
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            thread.Start();
            WaitUntil(() => Game != null && Game.IsInitialized && Game.guiManager.CurrentFrame == PEGUIManager.Frame.MainMenu, 600);
        }

        /// <summary>Runs the action on the game thread and waits for it.</summary>
        public void Run(Action action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                actions.Enqueue(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                while (!done.Wait(100))
                    if (failure != null || !thread.IsAlive)
                        throw new Exception("The game ended", failure);
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        public T Run<T>(Func<T> function)
        {
            T result = default(T);
            Run(() => { result = function(); });
            return result;
        }

        /// <summary>Lets frames pass until the condition, read on the game thread, holds.</summary>
        public void WaitUntil(Func<bool> condition, double seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!(Game != null && thread.IsAlive && Run(condition)))
            {
                if (failure != null || !thread.IsAlive)
                    throw new Exception("The game ended", failure);
                if (watch.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Timed out after " + seconds + " s");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            if (thread.IsAlive)
                actions.Enqueue(() => Game.Exit());
            thread.Join(30000);
        }

        private class Pump : GameComponent
        {
            private readonly ConcurrentQueue<Action> actions;

            public Pump(Game game, ConcurrentQueue<Action> actions) : base(game)
            {
                this.actions = actions;
            }

            public override void Update(GameTime gameTime)
            {
                // Only what was queued before this frame runs in it, so each Run is a frame.
                Action action;
                for (int count = actions.Count; count > 0 && actions.TryDequeue(out action); count--)
                    action();
            }
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
