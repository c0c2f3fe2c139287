/*
 * Lets any thread push items and delivers them one at a time on a background task through the
 * subclass SendData. A single lock guards the queue and both flags, while SendData runs outside
 * that lock so handlers can push more items. ExecuteSend starts a drain only if none is already
 * running. StopSend ends the current drain after the item in progress, and the remaining items
 * wait for the next ExecuteSend.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Torvoza.Mobile.Library.GNSSDriver 
{ 
    internal abstract class GNSSThreadSafeDispatcher<T> 
    { 
        private Queue<T> m_ToSend; 
        private bool m_boProcessingQueue; 
        private bool m_boStopProcessing; 
        protected object m_Caller; 
 
        protected abstract void SendData(T ToSend); 
 
        private object m_QueueLock=new object(); 
        internal GNSSThreadSafeDispatcher(object caller) 
        { 
            m_Caller=caller; 
            m_ToSend=new Queue<T>(); 
        } 
 
        public void Push(T Log) 
        { 
            lock(m_QueueLock) 
            { 
                m_ToSend.Enqueue(Log); 
            } 
        } 
 
        private bool DataToSend 
        { 
            get 
            { 
                lock(m_QueueLock) 
                { 
                    return (m_ToSend.Count>0); 
                } 
            } 
        } 
 
        private bool StopRequested 
        { 
            get 
            { 
                lock(m_QueueLock) 
                { 
                    return m_boStopProcessing; 
                } 
            } 
        } 
 
        public void ExecuteSend() 
        { 
            lock(m_QueueLock) 
            { 
                // A call made while a drain is running returns at once; the running loop picks up
                // items pushed in the meantime.
                if(m_boProcessingQueue) 
                { 
                    return; 
                } 
                 
                m_boProcessingQueue=true; 
                // Clearing the stop flag here means a StopSend issued before this call has no
                // effect.
                m_boStopProcessing=false; 
            } 
             
            Task aTask = Task.Factory.StartNew(()=> 
            { 
                try 
                { 
                    // The loop ends as soon as the queue reads empty; anything pushed after that
                    // point waits for the next ExecuteSend.
                    while(DataToSend && !StopRequested) 
                    { 
                        T ToSendNow; 
                        lock(m_QueueLock) 
                        { 
                            ToSendNow=m_ToSend.Dequeue(); 
                        } 
                        SendData(ToSendNow); 
                    } 
                } 
                catch 
                { 
                } 
                finally 
                { 
                    // Both flags are reset even after an exception, so a later ExecuteSend can
                    // start a new drain.
                    lock(m_QueueLock) 
                    { 
                        m_boStopProcessing=false; 
                        m_boProcessingQueue=false; 
                    } 
                } 
            }); 
        } 
         
        public void StopSend() 
        { 
            lock(m_QueueLock) 
            { 
                m_boStopProcessing=true; 
            } 
        } 
    } 
} 
