/*
 * Event data carrying an integer level and an enabled flag.
 */
using System;

namespace App.Crypto.Support
{
    internal class StateChangedEventArgs : EventArgs
    {
        public int Level;
        public bool IsEnabled;
    }
}
