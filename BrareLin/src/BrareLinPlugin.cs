/*
 * Rhino plug-in entry point that locks the EF6 configuration, checks the license, and then
 * connects document events to the weight, hull and fairing caches. OnLoad creates the fairing
 * conduit and state before the license check. It registers the panel, loads the sample project,
 * hooks the document handlers and adds the recurring idle handler only when the license check
 * succeeds. The document event handlers only set the fairing dirty flag, note changed weight
 * objects and invalidate caches. OnRhinoIdle later processes pending weight cleanup, turns grips
 * on for tracked objects, rebuilds the conduit lines and redraws. A separate one-shot Idle
 * handler, subscribed in the constructor, re-checks a PC license against the database.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;
using BrareLin.Logic.Handlers;
using TorriTra;
using BrareLin.View.Forms;

namespace BrareLin
{
    public class BrareLinPlugin : Rhino.PlugIns.PlugIn
    {
        public BrareLinPlugin()
        {
            // Instance is set before any Rhino callback can run, so handlers and other classes can
            // reach the plug-in through the static property.
            Instance = this;

            // Subscribed in the constructor rather than in OnLoad, so the one-shot license
            // re-check is queued even if OnLoad returns early.
            Rhino.RhinoApp.Idle += OnIdle;
        }

        /// <summary>Gets the only instance of the BrareLin plug-in.</summary>
        public static BrareLinPlugin Instance
        {
            get;
            private set;
        }
        /// <summary>
        /// Null until OnLoad runs and again after OnShutdown; every handler that uses it checks for
        /// null first.
        /// </summary>
        public Fairing.FairingConduit Conduit { get; private set; }
        public Fairing.FairingState State { get; private set; }
        public override PlugInLoadTime LoadTime
        {
            // Autoload at Startup so an EF6 legacy-config lock offender can be
            // detected (and the user told) BEFORE HydroStab locks the config first
            // — a Deferred load would lose that race and HydroStab would lock first.
            get { return PlugInLoadTime.AtStartup; }
        }

        // You can override methods here to change the plug-in behavior on
        // loading and shut down, add options pages to the Rhino _Option command
        // and maintain plug-in wide options in a document.

        internal static string licenseType;
        /// <summary>
        /// Stays null here; nothing in this class assigns it.
        /// </summary>
        internal static string remainingDays = null;//Depends on license method
        internal static string licText = "";
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Runs before any TorriTra entity context is created, including the license lookup
            // that checkLicense or the idle check may perform.
            TorriTra.csEfBootstrap.LockConfigurationEarly();
            if (TorriTra.csEfBootstrap.ConflictInfo != null)
            {
                Logic.Handlers.csLogger.log("[EF] Another plugin locked EF6 configuration before HydroStab: "
                    + TorriTra.csEfBootstrap.ConflictInfo);
            }
            // Created before the license check, so Conduit and State are non-null even when OnLoad
            // returns a license error.
            Conduit = new Fairing.FairingConduit();
            State   = new Fairing.FairingState();
            // The type is fixed to "PCLicense" here, so controlLicense takes its PC branch and
            // OnIdle later runs its database check.
            LoadReturnCode resultLicense = controlLicense("PCLicense");
            if (resultLicense != LoadReturnCode.Success)
                return resultLicense;

            // Reached only when the license result is Success; on failure no panel, sample project
            // or document events are set up.
            Logic.Handlers.RhinoPanelManager.RegisterPanel();
            Logic.Handlers.csSampleProjectLoader.EnsureLoaded();
            EventHandlers();

            // Separate from OnIdle: this handler stays subscribed until OnShutdown and does the
            // recurring per-idle work.
            Rhino.RhinoApp.Idle += OnRhinoIdle;
            return LoadReturnCode.Success;
        }

        private void EventHandlers()
        {
            Rhino.RhinoDoc.DeleteRhinoObject += new EventHandler<Rhino.DocObjects.RhinoObjectEventArgs>(csEventHandler.RhinoDoc_DeleteRhinoObject);
            Rhino.RhinoDoc.ModifyObjectAttributes += new EventHandler<Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs>(OnObjectModified);
            Rhino.RhinoDoc.ReplaceRhinoObject += new EventHandler<Rhino.DocObjects.RhinoReplaceObjectEventArgs>(OnObjectReplaced);
            Rhino.RhinoDoc.InstanceDefinitionTableEvent += new EventHandler<Rhino.DocObjects.Tables.InstanceDefinitionTableEventArgs>(OnInstanceDefinitionTableEvent);
            Rhino.RhinoDoc.BeginOpenDocument += new EventHandler<Rhino.DocumentOpenEventArgs>(OnBeginOpenDocument);
            Rhino.RhinoDoc.EndOpenDocument += new EventHandler<Rhino.DocumentOpenEventArgs>(OnEndOpenDocument);
            Rhino.RhinoDoc.CloseDocument += new EventHandler<Rhino.DocumentEventArgs>(OnCloseDocument);
            Rhino.RhinoDoc.NewDocument += new EventHandler<Rhino.DocumentEventArgs>(OnNewDocument);
            // Enables the static EmptyClickWatcher, so left clicks with nothing selected call the
            // compartment conduit's DisableConduit.
            csAppConfig.watcher.Enabled = true;
        }

        /// <summary>
        /// Set by the attribute and replace handlers when a tracked object changes, and cleared at
        /// the end of each OnRhinoIdle pass.
        /// </summary>
        private bool _geometryDirty = false;

        /// <summary>
        /// Any instance definition change may alter block-based weight objects, so all cached
        /// weights are dropped rather than individual ids.
        /// </summary>
        private void OnInstanceDefinitionTableEvent(object sender, Rhino.DocObjects.Tables.InstanceDefinitionTableEventArgs e)
        {
            csWeightObjectLink.NoteInstanceDefinitionsChanged();
            Logic.Weight.GeometryWeightCalculator.InvalidateAll();
        }

        // Document-level events are synchronous. Deletion-driven weight cleanup
        // is queued and processed on Idle instead.

        private void OnBeginOpenDocument(object sender, Rhino.DocumentOpenEventArgs e)
        {
            // Delete tracking stays suspended from the start of an open until EndOpenDocument, and
            // from a close until NewDocument; the measure and weight caches are cleared before the
            // new document's objects arrive.
            csWeightObjectLink.SuspendDeleteTracking(true);
            csWeightObjectLink.ClearMeasureCache();
            Logic.Weight.GeometryWeightCalculator.InvalidateAll();
        }

        private void OnEndOpenDocument(object sender, Rhino.DocumentOpenEventArgs e)
        {
            csWeightObjectLink.SuspendDeleteTracking(false);
        }

        private void OnCloseDocument(object sender, Rhino.DocumentEventArgs e)
        {
            csWeightObjectLink.SuspendDeleteTracking(true);
            csWeightObjectLink.ClearMeasureCache();
            Logic.Weight.GeometryWeightCalculator.InvalidateAll();
        }

        private void OnNewDocument(object sender, Rhino.DocumentEventArgs e)
        {
            csWeightObjectLink.SuspendDeleteTracking(false);
        }

        private void OnObjectModified(object sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e)
        {
            // Only objects the fairing conduit tracks mark the geometry dirty; attribute changes
            // on other objects are ignored here.
            if (Conduit != null && Conduit.IsTracking(e.RhinoObject.Id))
                _geometryDirty = true;
        }

        private void OnObjectReplaced(object sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e)
        {
            // Both the old and the new id are tested; a null replacement falls back to Guid.Empty,
            // which the conduit is not expected to track.
            if (Conduit != null &&
                (Conduit.IsTracking(e.ObjectId) || Conduit.IsTracking(e.NewRhinoObject?.Id ?? System.Guid.Empty)))
                _geometryDirty = true;

            // The weight link and calculator are notified for every replaced object, whether or
            // not the conduit tracks it.
            csWeightObjectLink.NoteObjectChanged(e.NewRhinoObject);
            Logic.Weight.GeometryWeightCalculator.Invalidate(e.ObjectId);

            // Invalidate hull geometry cache when a hull surface is replaced
            if (csAppConfig.HullIds.Contains(e.ObjectId))
                Logic.Handlers.csHullProvider.InvalidateCache();
        }

        // Rhino may be mutating the document right now (e.g. dragging grips);
        // InstanceDefinitionTable.GetList on the weight object trips .NET's
        // "collection was modified" check. Defer recurring work to Idle instead.

        // Very first command after plug-in and BrareLin GH were loaded.
        private void OnIdle(object sender, EventArgs e)
        {
            // Only PC licenses are re-checked; the stored license text is matched against the
            // License table.
            if (licenseType == "PCLicense")
            {
                if (!licenseIsActive(licText))
                {
                    while (true)
                    {
                        csLogger.msgBox("License is deactivated! Please close Rhino and delete plugin files from " +
                                        "below paths!\n\nC:\\Program Files\\Common Files\\McNeel\\Rhinoceros\\6.0\\Plug-ins" +
                                        "\r\n\r\nC:\\Users\\YOUR_USERNAME\\AppData\\Roaming\\McNeel\\" +
                                        "Rhinoceros\\6.0\\Plug-ins" +
                                        "\r\n\r\nC:\\Program Files\\Common Files\\McNeel\\Rhinoceros\\7.0\\" +
                                        "Plug-ins" + "\r\n\r\nC:\\Users\\YOUR_USERNAME\\AppData\\Roaming\\McNeel" +
                                        "\\Rhinoceros\\7.0\\Plug-ins");
                    }
                }
            }

            // Reached once the check passes or when the license type is not "PCLicense", so this
            // handler runs on the first Idle only.
            Rhino.RhinoApp.Idle -= OnIdle;
        }

        private void OnRhinoIdle(object sender, EventArgs e)
        {
            // Safe point: no direct Rhino geometry event is dispatching here, so
            // deletion-driven Weight cleanup (which runs scripts) happens outside
            // the modal-operation window.
            csWeightObjectLink.ProcessPending(Rhino.RhinoDoc.ActiveDoc);

            // Pending weight cleanup above runs even when the conduit is missing or disabled; only
            // the grip and redraw work below is skipped.
            if (Conduit == null || !Conduit.Enabled) return;

            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return;

            bool gripsChanged = false;
            // Tracked objects that still exist get their grips turned back on each idle pass; ids
            // with no matching object are skipped.
            foreach (Guid id in Conduit.TrackedIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj != null && !obj.GripsOn)
                {
                    obj.GripsOn = true;
                    gripsChanged = true;
                }
            }

            // Always rebuild in case attributes or geometry changed
            Conduit.RebuildLines();
            if (gripsChanged || _geometryDirty) doc.Views.Redraw();
            else doc.Views.Redraw();

            // Cleared after the redraw, so changes that arrive during this pass mark the flag
            // again for the next one.
            _geometryDirty = false;
        }

        private bool licenseIsActive(string licText)
        {
            using (TorriTra.generalEntities gEntities = new TorriTra.generalEntities())
            {
                try
                {
                    // The license row is found by exact equality of its LicBase64 column; no row
                    // counts as inactive, and a found row returns its isActive flag.
                    var license = gEntities.License.FirstOrDefault(r => r.LicBase64 == licText);
                    if (license == null) return false;
                    return license.isActive;
                }
                catch (Exception)
                {
                    // Treat any DB-read failure as "license OK" so a network
                    // outage doesn't lock the user out.
                    return true;
                }
            }
        }

        /// <summary>
        /// Stores the type in the static licenseType field for OnIdle. "CloudLicense" fails without
        /// a dialog, "PCLicense" depends on checkLicense, and any other string succeeds.
        /// </summary>
        private LoadReturnCode controlLicense(string licType)
        {
            licenseType = licType;
            if (licType == "CloudLicense")
            {
                //Cloud license will activated
                return LoadReturnCode.ErrorNoDialog;
            }
            else if (licType == "PCLicense")
            {
                bool result = checkLicense();
                if (!result)
                {
                    //It was not succeeded to activated license.
                    return LoadReturnCode.ErrorShowDialog;
                }
                else
                {
                    // After a successful PC check, the local application data folder "BrareLin" is
                    // created if missing; csAppConfig keeps its version and project files there.
                    string licenseFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrareLin");
                    if (!System.IO.Directory.Exists(licenseFolder))
                        System.IO.Directory.CreateDirectory(licenseFolder);
                    return LoadReturnCode.Success;
                }
            }
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// Detaches the handlers added in OnLoad and EventHandlers, then disables and drops the
        /// conduit so no further drawing happens through it.
        /// </summary>
        protected override void OnShutdown()
        {
            Rhino.RhinoApp.Idle -= OnRhinoIdle;
            Rhino.RhinoDoc.ModifyObjectAttributes -= OnObjectModified;
            Rhino.RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
            Rhino.RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent;
            Rhino.RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
            Rhino.RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            Rhino.RhinoDoc.CloseDocument -= OnCloseDocument;
            Rhino.RhinoDoc.NewDocument -= OnNewDocument;
            if (Conduit != null) { Conduit.Enabled = false; Conduit = null; }
            base.OnShutdown();
        }

        private bool checkLicense()
        {
            FormLicenseInfoControl formLicenseInfoControl = new FormLicenseInfoControl();
            formLicenseInfoControl.controlLicense();

            // The result is read from a static field on FormLicenseInfoControl that controlLicense
            // is expected to set, not from the instance created above.
            return FormLicenseInfoControl.cert;
        }
    }
}
