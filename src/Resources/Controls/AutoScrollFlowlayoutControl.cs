/*
 * Keeps the scroll position unchanged when a child control gets focus, since ScrollToControl
 * returns the current AutoScrollPosition.
 */
using System.Windows.Forms;
using System.Drawing;

namespace SolutionsFrameworkService.ELRITRA.Resources.Controls {
    public class AutoScrollFlowlayoutControl : FlowLayoutPanel {
        protected override System.Drawing.Point ScrollToControl(Control activeControl) {
            return this.AutoScrollPosition;
        }
    }
}
