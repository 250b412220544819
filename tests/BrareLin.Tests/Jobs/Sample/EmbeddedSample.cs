using BrareLin.Logic.Handlers;
using TorriTra.Objects;

namespace BrareLin.Tests.Jobs.Sample
{
    /// <summary>
    /// The sample project is one static registration shared by all tests. Tests that register
    /// their own data put the embedded sample back afterwards, so the tests that follow see it.
    /// </summary>
    internal static class EmbeddedSample
    {
        /// <summary>
        /// Runs the plug-in's loader afresh: the registration flag is cleared first, because the
        /// loader registers once per session.
        /// </summary>
        public static void Restore()
        {
            typeof(csSampleProject).GetProperty(nameof(csSampleProject.IsRegistered)).GetSetMethod(true).Invoke(null, new object[] { false });
            csSampleProjectLoader.EnsureLoaded();
        }
    }
}
