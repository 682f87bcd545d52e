using System.Windows.Forms;

namespace MelnoLor
{
    // A double-buffered panel that repaints whole on resize (header and footer).
    internal class DBPanel : Panel
    {
        public DBPanel() { DoubleBuffered = true; ResizeRedraw = true; }
    }

    // The double-buffered, auto-scrolling panel that holds the rows.
    internal class ScrollPanel : Panel
    {
        public ScrollPanel() { DoubleBuffered = true; AutoScroll = true; }
    }
}
