using System;
using System.Data.Entity;

namespace TorriTra
{
    /// <summary>
    /// Touches Entity Framework once, early, and records which foreign DbConfiguration is to blame
    /// if that first touch fails.
    /// </summary>
    public static class csEfBootstrap
    {
        private static bool _done;

        /// <summary>
        /// Description of the foreign DbConfiguration found when the first EF touch failed.
        /// </summary>
        public static string ConflictInfo { get; private set; }

        /// <summary>
        /// Runs once per process; the flag is set before the attempt, so a failure is never retried
        /// and is only recorded in ConflictInfo.
        /// </summary>
        public static void LockConfigurationEarly()
        {
            if (_done)
            {
                return;
            }
            _done = true;

            csDbRetry.EnsureRegistered();
            try
            {
                // Creating the context and reading its connection is enough to make EF load and
                // lock its configuration; the database is not opened.
                using (var ctx = new efLockContext())
                {
                    GC.KeepAlive(ctx.Database.Connection);
                }
            }
            catch (Exception)
            {
                // Any failure here is put down to a foreign DbConfiguration, and the scan looks
                // for the type behind it.
                ConflictInfo = DescribeForeignConfiguration() ?? "(foreign DbConfiguration set, culprit type not found)";
            }
        }

        /// <summary>
        /// Scans the AppDomain for a non-abstract DbConfiguration subclass outside of Entity Framework
        /// and this assembly. The scan is guarded so it never throws.
        /// </summary>
        public static string DescribeForeignConfiguration()
        {
            try
            {
                var baseType = typeof(DbConfiguration);
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // EF's own assembly and this one are skipped, and dynamic assemblies are
                    // skipped too, since their types cannot be scanned this way.
                    if (asm == baseType.Assembly || asm == typeof(csEfBootstrap).Assembly || asm.IsDynamic)
                    {
                        continue;
                    }
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException rtle) { types = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(rtle.Types, t => t != null)); }
                    catch { continue; }
                    var hit = System.Linq.Enumerable.FirstOrDefault(types, t => t != null && !t.IsAbstract && baseType.IsAssignableFrom(t));
                    if (hit != null)
                    {
                        string loc; try { loc = asm.Location; } catch { loc = "?"; }
                        return hit.FullName + "  —  assembly: " + asm.GetName().Name + "  (" + loc + ")";
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Context used only to trigger configuration loading; its connection string points at
        /// local master.
        /// </summary>
        private sealed class efLockContext : DbContext
        {
            public efLockContext()
                : base("Data Source=.;Initial Catalog=master;Integrated Security=True")
            {
            }
        }
    }
}
