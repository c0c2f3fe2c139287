/*
 * Carries the bytes of a command to be sent as event data; the constructor keeps its own copy,
 * Command returns that copy itself, and null input leaves Command null.
 */
using System;
using System.Linq;

namespace Torvoza.Mobile.Library.GNSSDriver
{
    class CommandRequiredEventArgs : EventArgs
    {
        private byte[] m_abCommand;
        public CommandRequiredEventArgs(byte[] ToSend)
        {
            if (ToSend != null)
            {
                m_abCommand = ToSend.ToArray();
            }
            else
            {
                m_abCommand = null;
            }
        }
        public byte[] Command
        {
            get { return m_abCommand; }
        }
    }
}
