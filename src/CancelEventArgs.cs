/*
 * Empty EventArgs subclass; instances carry no data beyond the base type.
 */
namespace KeyStroke.Core
{
    using System;

    public class CancelEventArgs : EventArgs
    {
        public CancelEventArgs()
        {
           
        }
    }
}
