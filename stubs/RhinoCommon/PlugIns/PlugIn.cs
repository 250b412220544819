// A stand-in for RhinoCommon's Rhino.PlugIns types, written for this project: only the members
// BrareLin calls, plus the host's part of loading a plug-in (create it, call OnLoad, register
// its commands), which Rhino does itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Commands;

namespace Rhino.PlugIns
{
    /// <summary>What <see cref="PlugIn.OnLoad"/> answers.</summary>
    public enum LoadReturnCode
    {
        Success = 1,
        ErrorShowDialog = 0,
        ErrorNoDialog = -1
    }

    /// <summary>When the host loads a plug-in.</summary>
    public enum PlugInLoadTime
    {
        Disabled = 0,
        AtStartup = 1,
        WhenNeeded = 2
    }

    /// <summary>
    /// Base class of a plug-in. The host loads one with <see cref="LoadPlugIn"/>: it creates the
    /// single PlugIn subclass of the assembly, calls <see cref="OnLoad"/> and, when that
    /// succeeds, registers the assembly's commands.
    /// </summary>
    public abstract class PlugIn
    {
        private static readonly List<PlugIn> s_loaded = new List<PlugIn>();
        private bool m_loadSucceeded;
        private PersistentSettings m_settings;

        /// <summary>When the plug-in wants to be loaded.</summary>
        public virtual PlugInLoadTime LoadTime
        {
            get { return PlugInLoadTime.WhenNeeded; }
        }

        /// <summary>The plug-in's settings, kept for the session.</summary>
        public PersistentSettings Settings
        {
            get { return m_settings ?? (m_settings = new PersistentSettings()); }
        }

        /// <summary>Called once after the plug-in is created.</summary>
        protected virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

        /// <summary>Called once when the host shuts down.</summary>
        protected virtual void OnShutdown()
        {
        }

        /// <summary>
        /// Host: creates the plug-in in <paramref name="assembly"/> (once), calls its OnLoad and,
        /// if OnLoad answers Success, registers the assembly's commands. A plug-in that is
        /// already loaded answers Success without a second OnLoad.
        /// </summary>
        public static LoadReturnCode LoadPlugIn(Assembly assembly, out string errorMessage)
        {
            errorMessage = string.Empty;
            PlugIn existing = Find(assembly);
            if (existing != null)
                return LoadReturnCode.Success;

            Type type = assembly.GetTypes().FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
            {
                errorMessage = "No plug-in class in " + assembly.GetName().Name;
                return LoadReturnCode.ErrorNoDialog;
            }

            var plugin = (PlugIn)Activator.CreateInstance(type, true);
            s_loaded.Add(plugin);
            string message = string.Empty;
            LoadReturnCode code = plugin.OnLoad(ref message);
            errorMessage = message ?? string.Empty;
            if (code == LoadReturnCode.Success)
            {
                plugin.m_loadSucceeded = true;
                RegisterCommands(plugin);
            }
            else
                RhinoApp.WriteLine("Unable to load " + assembly.GetName().Name + " plug-in." +
                    (string.IsNullOrEmpty(errorMessage) ? "" : " " + errorMessage));
            return code;
        }

        /// <summary>The plug-in created from <paramref name="pluginAssembly"/> (whatever its OnLoad answered), or null.</summary>
        public static PlugIn Find(Assembly pluginAssembly)
        {
            return s_loaded.FirstOrDefault(p => p.GetType().Assembly == pluginAssembly);
        }

        /// <summary>
        /// Host: creates one instance of every non-abstract Command class in the plug-in's
        /// assembly and registers it under its English name. Answers how many were registered.
        /// </summary>
        public static int RegisterCommands(PlugIn plugin)
        {
            int count = 0;
            foreach (Type t in plugin.GetType().Assembly.GetTypes())
            {
                if (t.IsAbstract || !typeof(Command).IsAssignableFrom(t))
                    continue;
                if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                    continue;
                var command = (Command)Activator.CreateInstance(t, true);
                command.PlugIn = plugin;
                Command.Register(command);
                count++;
            }
            return count;
        }

        /// <summary>Host: calls OnShutdown on every plug-in whose OnLoad succeeded, last loaded first.</summary>
        internal static void ShutdownAll()
        {
            for (int i = s_loaded.Count - 1; i >= 0; i--)
            {
                if (s_loaded[i].m_loadSucceeded)
                    s_loaded[i].OnShutdown();
            }
            s_loaded.Clear();
        }
    }
}
