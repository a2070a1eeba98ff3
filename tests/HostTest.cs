using BepInEx.Logging;
using TankMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins keep static state, so tests run one at a time on a freshly booted host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TankMod.Tests;

public abstract class HostTest : IDisposable
{
    protected HostTest() => Host.Boot();

    public void Dispose() => Host.Reset();

    protected static IEnumerable<string> Logged(LogLevel level) =>
        ManualLogSource.History.Where(l => l.Level == level).Select(l => l.Text);

    // BepInEx's way: the plugin class added to a new GameObject; then frames until it gives up.
    protected static GameObject AddPlugin()
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<TankModPlugin>();
        return manager;
    }

    protected static ItemAttributes StartPlugin()
    {
        AddPlugin();
        for (var frame = 0; frame < 1201 && REPOLib.Modules.Items.Registered.Count == 0; frame++)
        {
            Host.Frame();
        }
        return REPOLib.Modules.Items.Registered.Single();
    }

    protected static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    // The registered tank spawned as the game spawns a bought item, after its Start has run.
    protected static GameObject SpawnTank(Vector3 position, Quaternion rotation)
    {
        var tank = Object.Instantiate(StartPlugin().gameObject, position, rotation);
        Host.Frame(2);
        return tank;
    }
}
