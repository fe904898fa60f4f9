/*
 * Marks the designed TranspControl as dragged when a design-time mouse drag begins, and clears its
 * Drag flag when the mouse leaves the control.
 */
using System.Windows.Forms.Design;

namespace TranspControl
{
    class TranspControlDesigner : ControlDesigner
    {
        private TranspControl _control;

        protected override void OnMouseDragBegin(int x, int y)
        {
            base.OnMouseDragBegin(x, y);

            this._control = (TranspControl)base.Control;
            this._control.Drag = true;
        }

        protected override void OnMouseLeave()
        {
            base.OnMouseLeave();

            this._control = (TranspControl)base.Control;
            this._control.Drag = false;
        }
    }
}
