/*
 * A plain panel with double buffering switched on for smoother repaints.
 */
using System.Windows.Forms;

namespace RoCaptain {
    class BufferedPanel : Panel {
        public BufferedPanel() {
            DoubleBuffered = true;
        }
    }
}
