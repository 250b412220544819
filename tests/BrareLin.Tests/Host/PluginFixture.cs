using System;
using System.Reflection;
using BrareLin.Fairing;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Db;
using Eto.Headless;
using Rhino;
using Rhino.PlugIns;
using Xunit;

namespace BrareLin.Tests.Host
{
    /// <summary>
    /// Job tests run behind the licence check, in one collection with a fresh database.
    /// </summary>
    [CollectionDefinition("Plug-in")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    /// <summary>
    /// A fresh database with csDbConfig set as a valid licence sets it, and the plug-in loaded
    /// as far as a valid licence takes it.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            Db = new DbFixture();
            PluginHost.EnsureLoaded();
        }

        public DbFixture Db { get; private set; }

        public void Dispose()
        {
            Db.Dispose();
        }
    }

    /// <summary>
    /// Does the host's part once per process: the Eto platform, the database configuration and a
    /// new document; then creates the plug-in and does what OnLoad does when the licence check
    /// passes (the check itself always refuses here, so it is not called): the early EF lock,
    /// the fairing conduit and state, the panel, the sample project, the document events and
    /// the Idle handler; and registers the plug-in's commands as Rhino does after a load.
    /// </summary>
    public static class PluginHost
    {
        public static BrareLinPlugin Plugin { get; private set; }

        public static void EnsureLoaded()
        {
            if (Plugin != null)
            {
                return;
            }
            HeadlessPlatform.Initialize();
            TestDatabase.EnsureConfigured();
            if (RhinoDoc.ActiveDoc == null)
            {
                RhinoDoc.New();
            }

            var plugin = new BrareLinPlugin();
            Set(plugin, "Conduit", new FairingConduit());
            Set(plugin, "State", new FairingState());
            RhinoPanelManager.RegisterPanel();
            csSampleProjectLoader.EnsureLoaded();
            Call(plugin, "EventHandlers");
            RhinoApp.Idle += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), plugin, "OnRhinoIdle");
            PlugIn.RegisterCommands(plugin);
            Plugin = plugin;
        }

        private static void Set(object target, string property, object value)
        {
            target.GetType().GetProperty(property).SetValue(target, value);
        }

        private static void Call(object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, null);
        }
    }
}
