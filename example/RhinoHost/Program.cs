using System;
using System.Data.Entity;
using BrareLin;
using Eto.Headless;
using Rhino;
using Rhino.PlugIns;
using SqlServerOnPostgres;
using TorriTra;

namespace RhinoHost
{
    /// <summary>
    /// The start: does the host's part and no more. It sets up Eto's platform and the database
    /// configuration as the host would, creates a document and loads BrareLin through the
    /// plug-in load. OnLoad checks the licence, which refuses here (its message and the
    /// activation dialog show), and the load result is reported.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main()
        {
            HeadlessPlatform.Initialize();
            csDbRetry.EnsureRegistered();
            DbConfiguration.SetConfiguration(new SqlServerOnPostgresConfiguration());
            RhinoDoc.New();

            LoadReturnCode result = PlugIn.LoadPlugIn(typeof(BrareLinPlugin).Assembly, out string message);
            Console.WriteLine("BrareLin load: " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
            RhinoApp.Exit();
            return result == LoadReturnCode.Success ? 0 : 1;
        }
    }
}
