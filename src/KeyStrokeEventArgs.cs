/*
 * Carries one key code and a tick count as event data, both set by the constructor and writable
 * afterwards.
 */
using System;
using System.Windows.Forms;

namespace KeyStroke.Core
{
    public class KeyStrokeEventArgs : EventArgs
    {
        public Keys KeyCode { get; set; }
        public long Ticks { get; set; }

        public KeyStrokeEventArgs(Keys keyCode, long ticks)
        {
            KeyCode = keyCode;
            Ticks = ticks;
        }
    }
}
