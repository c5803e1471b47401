using System.Windows.Forms;

namespace MicroUpgrade
{
    /// <summary>
    /// Label con bordo 3D in rilievo.
    /// </summary>
    public class LabelRaised : Label
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, Border3DStyle.Raised);
        }
    }
}
