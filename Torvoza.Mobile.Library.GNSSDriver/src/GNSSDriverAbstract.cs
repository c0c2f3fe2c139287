/*
 * Base driver that connects a log manager to a command manager and raises one DecodedInfo event
 * for each item of a decoded log. The constructor builds the log manager first, then the subclass
 * finders and decoders, then the command manager, so subclass Create methods can rely on
 * m_LogManager already existing. Raw logs that are found go to the command manager and then to
 * ProcessRawLog. Commands the command manager requests are pushed onto a stack that subclasses
 * drain toward the receiver.
 */
using System; 
using System.Collections.Generic; 
using System.Threading.Tasks; 
using Torvoza.Common.GNSS; 
using Torvoza.Mobile.Library.GNSSDriver.Internal; 
namespace Torvoza.Mobile.Library.GNSSDriver 
{ 
    internal abstract class GNSSDriverAbstract 
    { 
        protected LogManagerBase m_LogManager; 
        protected CommandManagerAbstract m_CommandManager; 
 
        protected GNSSDriverConnectionType m_ConnectionType=GNSSDriverConnectionType.ceBluetooth; 
        protected Stack<CommandRequiredEventArgs> m_CommandsToSendToReceiverStack=new Stack<CommandRequiredEventArgs>(); 
 
        public EventHandler<DecodedLogInfoEventArgs> DecodedInfo; 
 
        /// <summary>
        /// The constructor calls virtual and abstract methods, so those overrides run before the
        /// subclass constructor body.
        /// </summary>
        public GNSSDriverAbstract(GNSSDriverConnectionType connectionType=GNSSDriverConnectionType.ceBluetooth) 
        { 
            m_ConnectionType=connectionType; 
            CreateLogManager(); 
            CreateLogFinders(); 
            CreateLogDecoders(); 
            CreateCommandManager(); 
        } 
 
        protected abstract void CreateLogFinders(); 
        protected abstract void CreateLogDecoders(); 
 
        protected virtual void CreateLogManager() 
        { 
            m_LogManager=new LogManagerBase(0x4000); 
            m_LogManager.LogFound+=new EventHandler<RawLogFoundEventArgs>(SendRawLogReceived); 
            m_LogManager.LogDecoded+=new EventHandler<DecodedLogEventArgs>(SendDecodedLogReceived); 
        } 
 
 
 
        private void SendRawLogReceived(object caller, RawLogFoundEventArgs arg) 
        { 
            // The command manager sees each raw log before the subclass processes it.
            m_CommandManager.RawLogReceived(arg.Log); 
            ProcessRawLog(arg.Log); 
        } 
 
        private void SendDecodedLogReceived(object caller, DecodedLogEventArgs arg) 
        { 
            ProcessDecodedLog(arg.Log); 
        } 
 
        protected virtual void CreateCommandManager() 
        { 
            m_CommandManager=new CommandManagerAbstract(); 
            m_CommandManager.CommandRequests+=new EventHandler<CommandRequiredEventArgs>(CommandRequested); 
        } 
         
        protected virtual void CommandRequested(object caller, CommandRequiredEventArgs args) 
        { 
            // Because this is a stack, pending commands are later sent newest first.
            m_CommandsToSendToReceiverStack.Push(args); 
        } 
 
        public void ResendCommands() 
        { 
            m_CommandManager.ResendCommands(); 
        } 
 
        public abstract Task ProcessRawDataAsync(object GNSSSource); 
         
        protected virtual void ProcessRawLog(RawLog log) 
        { 
        } 
 
        protected virtual void ProcessDecodedLog(DecodedLog log) 
        { 
            // Each item of the decoded log becomes its own event, in array order.
            foreach(DecodedInfoFromLogAbstract info in log.Array) 
            { 
                DecodedInfo?.Invoke(this, new DecodedLogInfoEventArgs(info)); 
            } 
        } 
    } 
} 
