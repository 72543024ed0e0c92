// Stand-in for the BepInEx loader's plug-in side (BaseUnityPlugin, the BepInPlugin attribute, Paths)
// and its main-thread dispatcher (ThreadingHelper.SynchronizingObject, drained on each Frame.Tick).
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin] attribute");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        private static string s_configPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        // The host may point this at its own folder; it is created when first asked for.
        public static string ConfigPath
        {
            // In this stub, reading the path creates the folder, and a public setter lets a host
            // move it; in BepInEx the loader sets ConfigPath itself, and reading it creates
            // nothing.
            get
            {
                Directory.CreateDirectory(s_configPath);
                return s_configPath;
            }
            set => s_configPath = value;
        }
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThreadQueue();

        private sealed class MainThreadQueue : ISynchronizeInvoke
        {
            private readonly ConcurrentQueue<Call> m_calls = new ConcurrentQueue<Call>();
            private int m_mainThread = Environment.CurrentManagedThreadId;

            public MainThreadQueue() => UnityEngine.Frame.AddSystem(Drain);

            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                var call = new Call { Method = method, Args = args };
                m_calls.Enqueue(call);
                return call;
            }

            public object EndInvoke(IAsyncResult result)
            {
                var call = (Call)result;
                call.Done.Wait();
                if (call.Error != null) throw new TargetInvocationException(call.Error);
                return call.Result;
            }

            // On the main thread itself the call runs at once; waiting for the queue would never end.
            public object Invoke(Delegate method, object[] args) =>
                Environment.CurrentManagedThreadId == m_mainThread ? method.DynamicInvoke(args) : EndInvoke(BeginInvoke(method, args));

            private void Drain()
            {
                m_mainThread = Environment.CurrentManagedThreadId;
                while (m_calls.TryDequeue(out Call call))
                {
                    try
                    {
                        call.Result = call.Method.DynamicInvoke(call.Args);
                    }
                    catch (Exception e)
                    {
                        call.Error = e is TargetInvocationException t ? t.InnerException : e;
                        UnityEngine.Debug.LogException(call.Error);
                    }
                    call.Done.Set();
                }
            }
        }

        private sealed class Call : IAsyncResult
        {
            public Delegate Method;
            public object[] Args;
            public object Result;
            public Exception Error;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();

            public object AsyncState => null;
            public WaitHandle AsyncWaitHandle => Done.WaitHandle;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => Done.IsSet;
        }
    }
}
