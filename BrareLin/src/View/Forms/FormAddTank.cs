namespace BrareLin.View.Forms
{
    /// <summary>
    /// Adds a room (tank or compartment) to a project. Modeless; the Tanks tab keeps a single
    /// instance open and reloads its list when it closes.
    /// </summary>
    public class FormAddTank : FormTankBase
    {
        public FormAddTank(int yachtId)
        {
            YachtId = yachtId;
            Room = null;
            Text = "Add Tank / Compartment";
            ShowRoom(null);
        }
    }
}
