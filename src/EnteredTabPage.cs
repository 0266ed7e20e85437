using System;
using System.Windows.Forms;

namespace Print1
{
    /// <summary>
    /// a tab page whose Enter is raised once each time the focus comes in from outside it, as on Windows.
    /// Mono raises a container's Enter again at every focus change inside it, which would run the
    /// page's Enter handler (reading the printer's values back into the boxes) between each edit and
    /// the button that applies it.
    /// </summary>
    class EnteredTabPage : TabPage
    {
        bool entered = false;

        protected override void OnEnter(EventArgs e)
        {
            if (!entered)
            {
                entered = true;
                base.OnEnter(e);
            }
        }

        protected override void OnLeave(EventArgs e)
        {
            entered = false;
            base.OnLeave(e);
        }
    }
}
