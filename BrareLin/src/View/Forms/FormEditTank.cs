using System;
using System.Windows.Forms;
using TorriTra;
using TorriTra.DataAccessLayer;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// Edits a stored room (tank or compartment). Modeless; the Tanks tab keeps a single
    /// instance open and reloads its list when it closes.
    /// </summary>
    public class FormEditTank : FormTankBase
    {
        public FormEditTank(int tankId)
        {
            Room = repoYacht.GetCompartmentByTankId(tankId);
            YachtId = Room?.YachtID ?? csAppConfig.yachtId;
            Text = Room != null ? "Edit Room: " + Room.Name : "Edit Room";
            ShowRoom(Room);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A room deleted since the list was loaded cannot be edited.
            if (Room == null)
            {
                MessageBox.Show(this, "Room record could not be found.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }
    }
}
