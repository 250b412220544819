/*
 * Mouse hook that runs a supplied clear action when a left button press starts while nothing in
 * the active document is selected. Other buttons are passed straight to the base handler.
 */
using Rhino.UI;
using System;
using System.Linq;
using System.Windows.Forms;
using BrareLin.View.Forms;
using BrareLin.Logic.Handlers;

namespace BrareLin
{
    internal class EmptyClickWatcher : MouseCallback
    {
        private readonly Action _clearHighlightAction;

        public EmptyClickWatcher(Action clearHighlightAction)
        {
            _clearHighlightAction = clearHighlightAction;
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            if (e.MouseButton != Rhino.UI.MouseButton.Left)
            {
                base.OnMouseDown(e);
                return;
            }
            // Selection is read at mouse down, before Rhino handles the click, so this reflects
            // the selection as it was before the press.
            if (!Rhino.RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false).Any())
            {
                _clearHighlightAction?.Invoke();
            }

            base.OnMouseDown(e);
        }
    }
}
