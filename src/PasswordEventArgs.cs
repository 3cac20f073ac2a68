/*
 * Pairs an expected password string with an entered one as event data, so a handler receives both
 * values together.
 */
using System;

namespace KeyStroke.Core
{
    public class PasswordEventArgs : EventArgs
    {
        public String ExpectedPassword { get; set; }

        public String EnteredPassword { get; set; }

        public PasswordEventArgs(String expectedPassword, String enteredPassword)
        {
            ExpectedPassword = expectedPassword;
            EnteredPassword = enteredPassword;
        }
    }
}
