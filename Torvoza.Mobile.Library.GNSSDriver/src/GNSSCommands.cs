/*
 * Passes received logs and timer ticks to a list of commands and raises CommandRequests with the
 * bytes of each command that reports it needs sending. RawLogReceived first hands every command
 * the log and then asks whether it should send, while TickCommandsInTime only asks. ResendCommands
 * sets every command's lastProcessed back to DateTime.MinValue, the value a new command starts
 * with.
 */
using System;
using System.Collections.Generic;

namespace Torvoza.Mobile.Library.GNSSDriver
{
    abstract class GNSSCommandAbstract
    {
        #region abstract
        public abstract bool NeedToSendCommand { get; }
        public abstract byte[] GenerateCommand();
        public abstract void UpdateReceivedLog(RawLog Log);
        public void ResetLastProcessed()
        {
            lastProcessed = DateTime.MinValue;
        }
        #endregion
        protected DateTime lastProcessed = DateTime.MinValue;

        protected short LogId;
        protected double TimeBetween2Logs;
    }

    class CommandManagerAbstract
    {
        /// <summary>
        /// A public delegate field rather than an event, null until a handler is attached, hence
        /// the checks before each call; handlers run synchronously inside the loops.
        /// </summary>
        public EventHandler<CommandRequiredEventArgs> CommandRequests;
        protected List<GNSSCommandAbstract> m_Commands = new List<GNSSCommandAbstract>();
        public CommandManagerAbstract()
        {
            // Virtual call from the constructor: an override runs before the derived constructor
            // body, so it can rely only on field initializers.
            GenerateCommands();
        }

        protected virtual void GenerateCommands()
        {
            m_Commands = new List<GNSSCommandAbstract>();
        }

        public virtual void RawLogReceived(RawLog log)
        {
            foreach (GNSSCommandAbstract Command in m_Commands)
            {
                Command.UpdateReceivedLog(log);
                if (Command.NeedToSendCommand)
                {
                    if (CommandRequests != null)
                    {
                        CommandRequests(this, new CommandRequiredEventArgs(Command.GenerateCommand()));
                    }
                }
            }
        }

        public virtual void TickCommandsInTime()
        {
            foreach (GNSSCommandAbstract Command in m_Commands)
            {
                if (Command.NeedToSendCommand)
                {
                    if (CommandRequests != null)
                    {
                        CommandRequests(this, new CommandRequiredEventArgs(Command.GenerateCommand()));
                    }
                }
            }
        }

        public void ResendCommands()
        {
            foreach (GNSSCommandAbstract Command in m_Commands)
            {
                Command.ResetLastProcessed();
            }
        }
    }   
}
