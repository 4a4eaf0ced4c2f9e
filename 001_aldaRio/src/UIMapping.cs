/*
 * Pairs a control with an active flag, where setting Active enables or disables the control.
 * Because Element is a reference, changing Active on a copy of this struct still changes the same
 * control.
 */
using System.Windows.Controls;

namespace aldaRio
{
    public struct UIMapping
    {
        private bool active;

        public Control Element { get; set; }

        public bool Previous { get; set; }

        public bool Active
        {
            get
            {
                return active;
            }
            set
            {
                active = value;
                if (active)
                {
                    Element.IsEnabled = true;
                }
                else
                {
                    Element.IsEnabled = false;
                }
            }
        }

        public UIMapping(Control c, bool active)
        {
            // Element is assigned first because the Active setter uses it.
            Element = c;
            Active = active;
        }
    }
}
