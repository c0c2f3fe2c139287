/*
 * Keeps one GNSS driver running on behalf of a list of registered clients, and forwards the
 * driver's status changes and decoded data to them. Most public calls do not touch the driver
 * themselves. They enqueue ManagementRequest values, and a single background task, launched on the
 * first enqueue, takes them out and runs them one at a time in order. Driver callbacks arrive
 * through EventGNSSStatus and EventGNSSData, which notify clients under m_ClientsLock; while the
 * manager is asleep, only clients flagged ActiveWhileAsleep are notified. The background loop also
 * watches two inactivity timers: missing data triggers a report followed by a stop-then-start
 * restart, while missing sky plots are only reported.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Library.GNSSDriver;


namespace Torvoza.Mobile.Application.EZCollector.GNSS
{
    class GNSSManager
    {
        /// <summary>
        /// Work items for the background loop. None is what the loop sees when the queue is empty,
        /// and it makes the loop wait 50 ms before checking again.
        /// </summary>
        private enum ManagementRequest
        {
            None,
            StartDriverIfNotStarted,
            StopDriverIfStarted,
            Sleep,
            Resume,
            ConnectTimeout,
            DataTimeout,
            ClientListModified,
            ConnectionLost
        };

        /// <summary>
        /// Last status reported by the driver
        /// </summary>
        public GNSSDriverStatus LastStatus { get; private set; } = GNSSDriverStatus.ceDisconnected;

        /// <summary>
        /// Flag to state whether or not the manager detects data from the GNSS since the last DataTimeout
        /// </summary>
        public bool HasGNSSData { get; private set; }


        /// <summary>
        /// Starts true, so until the first Resume request is processed only clients with
        /// ActiveWhileAsleep receive callbacks. It is set by ExecuteSleep and cleared by
        /// ExecuteResume, both of which run on the background task.
        /// </summary>
        private bool m_boInSleep = true;


        /// <summary>
        /// Every data message restarts or refreshes this timer. If 25 seconds pass with no message
        /// while a driver exists, the loop queues DataTimeout, which reports an interruption and
        /// restarts the driver.
        /// </summary>
        private readonly TimeoutHelper m_NoDataReceivedTimeOut = new TimeoutHelper() { TimeoutSeconds = 25 };
        /// <summary>
        /// Only sky plot messages refresh this timer. After 12 seconds without one, the loop
        /// reports a sky plot interruption once and stops the timer. It runs again only when a
        /// Connected status or a new sky plot starts it.
        /// </summary>
        private readonly TimeoutHelper m_NoSkyPlotReceivedTimeOut = new TimeoutHelper() { TimeoutSeconds = 12 };//Since the DOPs are calculated on the SkyPlot reception, if no sky plot, then no DOP

        /// <summary>
        /// Registered clients, each held at most once because AddClient checks for the same
        /// reference first. Every read and write happens under m_ClientsLock, including the
        /// notification loops that call client methods.
        /// </summary>
        private readonly List<IGNSSClient> m_Clients = new List<IGNSSClient>();
        /// <summary>
        /// The notification loops call client methods while holding this lock. Until those calls
        /// return, AddClient, RemoveClient and every other notification loop have to wait.
        /// </summary>
        private readonly object m_ClientsLock = new object();//Or stay locked!, careful


        private readonly GNSSDriverManagerCreator m_GNSSCreator = new GNSSDriverManagerCreator();
        /// <summary>
        /// The current driver, or null when none exists. It is created by
        /// ExecuteStartDriverIfNotStarted and cleared either when the driver reports
        /// ceDriverStopped or when the loop's stop wait gives up. The start path and the timer
        /// checks use null to mean that no driver is running.
        /// </summary>
        private IGNSSDriverManager m_GNSSDriverManager;


        /// <summary>
        /// First-in, first-out list of pending requests, guarded by m_TaskLock and filled from any
        /// thread. The loop also adds to it (DataTimeout, plus follow-up requests queued by the
        /// Execute methods), and those items run on later iterations.
        /// </summary>
        private readonly Queue<ManagementRequest> m_TaskQueue = new Queue<ManagementRequest>();
        private readonly object m_TaskLock = new object();
        /// <summary>
        /// Set true when the background task is launched and never reset, so every later enqueue
        /// feeds the same loop.
        /// </summary>
        private bool m_boManagerActive = false;

        /// <summary>
        /// Set when the driver reports ceDisconnectRequested and cleared on ceConnecting. The
        /// status handler reads it when ceDisconnected arrives.
        /// </summary>
        private bool m_boDisconnectStartedByClient = false;


        #region Singleton
        private static GNSSManager m_stSingleton;
        /// <summary>
        /// Returns the one shared instance, creating it on the first call.
        /// </summary>
        public static GNSSManager Singleton()
        {
            InitializeSingleton();

            return m_stSingleton;
        }
        private static void InitializeSingleton()
        {
            if(m_stSingleton == null)
                m_stSingleton = new GNSSManager();
        }
        #endregion Singleton

        /// <summary>
        /// Start-up is handled the same way as a resume: it queues a Resume request.
        /// </summary>
        public void OnStart()
        {
            OnResume();
        }

        /// <summary>
        /// This only queues the request. The sleep flag changes when the loop processes it, so
        /// callbacks delivered before then still reach every client.
        /// </summary>
        public void OnSleep()
        {
            AddToManagerQueue(ManagementRequest.Sleep);
        }

        public void OnResume()
        {
            AddToManagerQueue(ManagementRequest.Resume);
        }

        /// <summary>
        /// A duplicate add returns early and queues nothing. After a real add the count is at least
        /// 1, so ClientListModified is queued, and the loop will start the driver if none exists.
        /// The request is queued after the lock is released.
        /// </summary>
        public void AddClient(IGNSSClient client)
        {
            bool boAddRequest = false;
            lock(m_ClientsLock)
            {
                if(ClientPresent(client))
                    return;

                m_Clients.Add(client);
                boAddRequest = m_Clients.Count > 0 ? true : false;
            }//lock

            if(boAddRequest)
                AddToManagerQueue(ManagementRequest.ClientListModified);
        }

        /// <summary>
        /// ClientListModified is queued only when the last client leaves. Going from 2 clients to 1
        /// queues nothing and the driver keeps running; going from 1 to 0 leads the loop to stop
        /// the driver.
        /// </summary>
        public void RemoveClient(IGNSSClient client)
        {
            bool boAddRequest = false;
            lock(m_ClientsLock)
            {
                if(ClientPresent(client) == false)
                    return;

                m_Clients.Remove(client);
                boAddRequest = m_Clients.Count == 0 ? true : false;
            }//lock

            if(boAddRequest)
                AddToManagerQueue(ManagementRequest.ClientListModified);
        }

        /// <summary>
        /// The loop handles the two requests in order. The stop step waits up to 10 seconds for the
        /// driver to be released, so the start step finds a null driver and creates a new one.
        /// </summary>
        public void Restart()
        {
            AddToManagerQueue(ManagementRequest.StopDriverIfStarted);
            AddToManagerQueue(ManagementRequest.StartDriverIfNotStarted);
        }

        public void Stop()
        {
            AddToManagerQueue(ManagementRequest.StopDriverIfStarted);
        }

        /// <summary>
        /// Runs asynchronously through the queue. When processed, it does nothing if a driver
        /// already exists or if the settings select ceNone.
        /// </summary>
        public void Start()
        {
            AddToManagerQueue(ManagementRequest.StartDriverIfNotStarted);
        }

        /// <summary>
        /// Calls the driver directly on the caller's thread instead of going through the queue.
        /// Does nothing when no driver exists.
        /// </summary>
        public void ResendCommands()
        {
            if(m_GNSSDriverManager != null)
                m_GNSSDriverManager.ResendCommands();
        }

        /// <summary>
        /// Compares by reference. The caller must already hold m_ClientsLock.
        /// </summary>
        private bool ClientPresent(IGNSSClient client)
        {
            foreach(IGNSSClient present in m_Clients)
            {
                if(present == client)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// This result decides whether a sleep stops the driver and whether a resume starts it.
        /// </summary>
        private bool HasClientThatStaysActiveWhileInSleep()
        {
            lock(m_ClientsLock)
            {
                foreach(IGNSSClient present in m_Clients)
                {
                    if(present.ActiveWhileAsleep == true)
                        return true;
                }
            }//lock

            return false;
        }







        #region Event Handlers

        /// <summary>
        /// Called by the driver for each status change. Clients are notified first, then LastStatus
        /// is updated. The status then decides which timers start or stop and whether the driver is
        /// torn down.
        /// </summary>
        void EventGNSSStatus(object caller, GNSSDriverStatusEventArgs args)
        {
            lock(m_ClientsLock)
            {
                foreach(IGNSSClient client in m_Clients)
                {
                    // The delivery rule used by every notification loop: when awake, all clients
                    // are notified; when asleep, only those with ActiveWhileAsleep. The Async
                    // calls are not awaited, so this loop does not wait for them to complete.
                    if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                        client.StatusUpdateAsync(args.Status);
                }
            }//lock

            LastStatus = args.Status;
            switch(args.Status)
            {
                case GNSSDriverStatus.ceConnecting:
                    m_boDisconnectStartedByClient = false;
                    break;
                case GNSSDriverStatus.ceConnected:
                    //Start looking for data
                    if(m_NoDataReceivedTimeOut.Active == false)
                        m_NoDataReceivedTimeOut.Start();

                    if(m_NoSkyPlotReceivedTimeOut.Active == false)
                        m_NoSkyPlotReceivedTimeOut.Start();
                    break;
                case GNSSDriverStatus.ceDisconnected:
                    //This is the place where we always end when diconnecting the GNSS driver
                    //Inform with a GNSS Data Interruption
                    if(m_boDisconnectStartedByClient)
                    {
                        m_NoDataReceivedTimeOut.Stop();
                        m_NoSkyPlotReceivedTimeOut.Stop();
                    }
                    else
                    {
                        m_NoDataReceivedTimeOut.Stop();
                        m_NoSkyPlotReceivedTimeOut.Stop();
                    }
                    InformGNSSDataInterrupted();

                    break;
                case GNSSDriverStatus.ceDisconnectRequested:
                    m_boDisconnectStartedByClient = true;
                    break;
                case GNSSDriverStatus.ceDriverStopped:
                    //Last status of a driver, whether it was stopped or refused its parameters: the Stop request waits for it
                    if(m_GNSSDriverManager != null && caller == m_GNSSDriverManager)
                    {
                        m_GNSSDriverManager.Disconnect();
                        m_GNSSDriverManager.DataEvent -= EventGNSSData;
                        m_GNSSDriverManager.StatusEvent -= EventGNSSStatus;

                        m_GNSSDriverManager = null;

                    }//Don't alter Stop Times
                    break;
                default:
                    break;
            }//end SWITCH
        }

        /// <summary>
        /// Every decoded message counts as data, whatever its type. The first one after an
        /// interruption sets HasGNSSData back to true and notifies clients. The message is then
        /// cast to the class that matches its DataType and passed to the matching client method. A
        /// message whose cast fails, or whose type has no case, is dropped.
        /// </summary>
        private void EventGNSSData(object caller, GNSSDriverDataEventArgs Args)
        {
            if(HasGNSSData == false)
                InformGNSSDataResumed();

            // An idle timer is started, which records the current time; a running one is
            // refreshed. Either way, the 25 seconds count from this message.
            if(m_NoDataReceivedTimeOut.Active == false)
                m_NoDataReceivedTimeOut.Start();

            if(m_NoDataReceivedTimeOut.Active)
                m_NoDataReceivedTimeOut.Activity();

            switch(Args.Data.DataType)
            {
                case GNSSDecodedLogType.ceRTK_Time:
                    var rttime = Args.Data as DecodedRTKTime;
                    if(rttime != null)
                    {
                        lock(m_ClientsLock)
                        {
                            foreach(IGNSSClient client in m_Clients)
                            {
                                if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                    client.TimeReceivedAsync(rttime);
                            }
                        }
                    }
                    break;
                case GNSSDecodedLogType.cePP_Time:
                    var pptime = Args.Data as DecodedPPTime;
                    if(pptime != null)
                    {
                        lock(m_ClientsLock)
                        {
                            foreach(IGNSSClient client in m_Clients)
                            {
                                if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                    client.TimePPReceivedAsync(pptime);
                            }
                        }
                    }
                    break;
                case GNSSDecodedLogType.cePosition:
                    var position = Args.Data as DecodedPosition;
                    if(position != null)
                    {
                        lock(m_ClientsLock)
                        {
                            foreach(IGNSSClient client in m_Clients)
                            {
                                if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                    client.PositionReceivedAsync(position);
                            }
                        }
                    }

                    break;
                case GNSSDecodedLogType.ceSpeedAndHeading:
                    var speed = Args.Data as DecodedSpeed;
                    if(speed != null)
                    {
                        lock(m_ClientsLock)
                        {
                            foreach(IGNSSClient client in m_Clients)
                            {
                                if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                    client.SpeedReceivedAsync(speed);
                            }
                        }
                    }
                    break;
                case GNSSDecodedLogType.ceStdDev_Sigma:
                    var stddev = Args.Data as DecodedStdDev;
                    if(stddev != null)
                    {
                        lock(m_ClientsLock)
                        {
                            foreach(IGNSSClient client in m_Clients)
                            {
                                if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                    client.StdDevReceivedAsync(stddev);
                            }
                        }
                    }
                    break;
                case GNSSDecodedLogType.ceDops:
                    var dops = Args.Data as DecodedDOPs;
                    if(dops != null)
                    {
                        lock(m_ClientsLock)
                        {
                            foreach(IGNSSClient client in m_Clients)
                            {
                                if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                    client.DOPsReceivedAsync(dops);
                            }
                        }
                    }
                    break;
                case GNSSDecodedLogType.ceSolutionType:
                    var solType = Args.Data as DecodedSolutionType;
                    if(solType != null)
                    {
                        //Cette info devrait être passée en même temps que la position
                        lock(m_ClientsLock)
                        {
                            foreach(IGNSSClient client in m_Clients)
                            {
                                if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                    client.SolutionTypeReceivedAsync(solType);
                            }
                        }
                    }
                    break;
                case GNSSDecodedLogType.ceSatellitesList:
                    var list = Args.Data as DecodedSatellitesList;
                    if(list != null)
                    {
                        lock(m_ClientsLock)
                        {
                            foreach(IGNSSClient client in m_Clients)
                            {
                                if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                    client.SatellitesListReceivedAsync(list);
                            }
                        }
                    }
                    break;
                // Besides being forwarded, a sky plot is the only message that refreshes the
                // 12-second sky plot timer. It also restarts that timer if an earlier timeout had
                // stopped it.
                case GNSSDecodedLogType.ceSkyPlot:
                    {
                        var skyPlot = Args.Data as DecodedSkyPlot;
                        if(skyPlot != null)
                        {
                            lock(m_ClientsLock)
                            {
                                if(m_NoSkyPlotReceivedTimeOut.Active == false)
                                    m_NoSkyPlotReceivedTimeOut.Start();

                                if(m_NoSkyPlotReceivedTimeOut.Active)
                                    m_NoSkyPlotReceivedTimeOut.Activity();

                                foreach(IGNSSClient client in m_Clients)
                                {
                                    if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                        client.SkyPlotReceivedAsync(skyPlot);
                                }
                            }
                        }
                        break;
                    }
                case GNSSDecodedLogType.cePostProcessingData:
                    var pPData = Args.Data as PostProcessingData;
                    if(pPData != null)
                    {
                        lock(m_ClientsLock)
                        {
                            foreach(IGNSSClient client in m_Clients)
                            {
                                if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                    client.PPDataReceivedAsync(pPData);
                            }
                        }
                    }
                    break;
                case GNSSDecodedLogType.ceMockExtras:
                    var ppExtra = Args.Data as MockLocationExtraData;
                    if(ppExtra != null)
                    {
                        lock(m_ClientsLock)
                        {
                            foreach(IGNSSClient client in m_Clients)
                            {
                                if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                                    client.LocationExtrasReceivedAsync(ppExtra);
                            }
                        }
                    }
                    break;
            }//end SWITCH

        }
        #endregion Event Handlers









        /// <summary>
        /// Launches the loop on first use, then adds the request to the queue. It can be called
        /// from any thread, including from inside the loop, in which case the item runs on a later
        /// iteration.
        /// </summary>
        private void AddToManagerQueue(ManagementRequest toAdd)
        {
            StartManager();

            lock(m_TaskLock)
                m_TaskQueue.Enqueue(toAdd);
        }


        /// <summary>
        /// The loop handles at most one request per iteration, so requests run in the order they
        /// were queued and never overlap. After each request, if a driver exists, the loop checks
        /// both timers. A data timeout queues DataTimeout for a later iteration; a sky plot timeout
        /// is reported at once and stops that timer, so it is reported only once.
        /// </summary>
        private void StartManager()
        {
            if(m_boManagerActive == false)
            {
                m_boManagerActive = true;
                Task.Factory.StartNew(() =>
                {
                    bool boContinue = true;
                    while(boContinue)
                    {
                        ManagementRequest request = ManagementRequest.None;
                        lock(m_TaskLock)
                        {
                            if(m_TaskQueue.Count > 0)
                                request = m_TaskQueue.Dequeue();
                        }//ens lock

                        switch(request)
                        {
                            case ManagementRequest.StartDriverIfNotStarted:
                                ExecuteStartDriverIfNotStarted();
                                break;
                            case ManagementRequest.StopDriverIfStarted:
                                ExecuteStopDriverIfStarted();
                                // Blocks the loop, so no other request runs until the status
                                // handler sets the driver to null on ceDriverStopped. It polls
                                // every 50 ms; after 200 polls the field is cleared here instead,
                                // so the next start can create a driver.
                                int nCounter = 0;
                                while(m_GNSSDriverManager != null)
                                {
                                    Task.Delay(50).Wait();
                                    nCounter++;

                                    if(nCounter == 200)//10 seconds
                                    {
                                        m_GNSSDriverManager = null;
                                        break;
                                    }
                                }
                                break;
                            case ManagementRequest.ClientListModified:
                                ExecuteClientListModified();
                                break;
                            case ManagementRequest.Sleep:
                                ExecuteSleep();
                                break;
                            case ManagementRequest.Resume:
                                ExecuteResume();
                                break;
                            case ManagementRequest.ConnectTimeout:
                                InformGNSSConnectionTimedOut();
                                break;
                            // Reporting the interruption clears HasGNSSData, so the next message
                            // triggers a resumed notice. Activity resets the 25-second countdown
                            // so the check below does not queue another DataTimeout. The queued
                            // stop and start run on the following iterations.
                            case ManagementRequest.DataTimeout:
                                InformGNSSDataInterrupted();
                                m_NoDataReceivedTimeOut.Activity();
                                AddToManagerQueue(ManagementRequest.StopDriverIfStarted);
                                AddToManagerQueue(ManagementRequest.StartDriverIfNotStarted);
                                break;
                            case ManagementRequest.None:
                                // Idle wait when the queue is empty, so the loop checks at most
                                // about once every 50 ms.
                                Task.Delay(50).Wait();
                                break;
                        }//end SWITCH

                        //On check les timeouts à chaque itération, on ajoute des requêtes pour le tour suivant
                        if(m_GNSSDriverManager != null)
                        {
                            // The timers are checked only while a driver exists. A data timeout is
                            // queued here rather than handled directly, so it goes through the
                            // same ordered path as every other request.
                            if(m_NoDataReceivedTimeOut.Active)
                            {
                                if(m_NoDataReceivedTimeOut.TimedOut())
                                {
                                    lock(m_TaskLock)
                                    {
                                        m_TaskQueue.Enqueue(ManagementRequest.DataTimeout);
                                    }//end lock
                                }
                            }

                            if(m_NoSkyPlotReceivedTimeOut.Active)
                            {
                                if(m_NoSkyPlotReceivedTimeOut.TimedOut())
                                {
                                    // This also clears HasGNSSData. As a result, the next data
                                    // message of any type sends a data-resumed notice, even though
                                    // no data interruption was reported.
                                    InformGNSSSkyPlotInterrupted();
                                    m_NoSkyPlotReceivedTimeOut.Stop();
                                }
                            }
                        }

                    }//end UNTIL
                });
            }
        }





        void SetSettingsToUseInternalReceiver()
        {
            Settings.Application appSettings = Settings.Application.Singleton();
            appSettings.GNSS.ConnectionType = GNSSDriverConnectionType.ceInternalAPI;
            appSettings.GNSS.DriverType = GNSSDriverReceiverType.ceInternalAPI;
        }


        /// <summary>
        /// Does nothing if a driver already exists, if the settings select ceNone, or if the
        /// creator returns null. The handlers are attached before Connect so that statuses raised
        /// during connection reach this manager.
        /// </summary>
        private void ExecuteStartDriverIfNotStarted()
        {
            try
            {
                if(m_GNSSDriverManager != null)
                    return;

                Settings.Application appSettings = Settings.Application.Singleton();

                if(appSettings.GNSS.ConnectedThrough == GNSSDriverConnectionType.ceNone)
                    return;

                m_GNSSDriverManager = m_GNSSCreator.GetDriver(appSettings.GNSS);
                if(m_GNSSDriverManager == null)
                    return;

                m_GNSSDriverManager.DataEvent += EventGNSSData;
                m_GNSSDriverManager.StatusEvent += EventGNSSStatus;

                m_GNSSDriverManager.Connect();
            }
            catch
            { }
        }

        /// <summary>
        /// Only asks the driver to disconnect. The driver is released later, when it reports
        /// ceDriverStopped, and the loop waits for that.
        /// </summary>
        private void ExecuteStopDriverIfStarted()
        {
            if(m_GNSSDriverManager != null)
                m_GNSSDriverManager.Disconnect();
        }

        /// <summary>
        /// The client count is read when this request is processed, not when it was queued. For
        /// example, if the last client is removed and another is added before the loop runs, the
        /// result is a start, not a stop. The chosen request is queued rather than run here, so it
        /// comes after any requests already waiting.
        /// </summary>
        private void ExecuteClientListModified()
        {
            bool boNeedToStart = false;
            lock(m_ClientsLock)
            {
                boNeedToStart = m_Clients.Count > 0 ? true : false;
            }

            if(boNeedToStart)
                AddToManagerQueue(ManagementRequest.StartDriverIfNotStarted);
            else
                AddToManagerQueue(ManagementRequest.StopDriverIfStarted);
        }

        /// <summary>
        /// If any client stays active while asleep, the driver keeps running and data continues to
        /// reach those clients only.
        /// </summary>
        private void ExecuteSleep()
        {
            m_boInSleep = true;
            if(HasClientThatStaysActiveWhileInSleep() == false)
                AddToManagerQueue(ManagementRequest.StopDriverIfStarted);
        }

        /// <summary>
        /// Queues a start only when clients are registered and none of them has ActiveWhileAsleep.
        /// For example, with two clients where one is flagged, nothing is queued. With no flagged
        /// client, the earlier sleep would have queued a stop, so this brings the driver back.
        /// </summary>
        private void ExecuteResume()
        {
            m_boInSleep = false;

            bool boClientNeeds = false;
            lock(m_ClientsLock)
            {
                boClientNeeds = m_Clients.Count > 0 ? true : false;
            }

            if(HasClientThatStaysActiveWhileInSleep())
                boClientNeeds = false;

            if(boClientNeeds)
                AddToManagerQueue(ManagementRequest.StartDriverIfNotStarted);
        }

        /// <summary>
        /// Called from the loop's DataTimeout handling and from the status handler on disconnect.
        /// Clearing HasGNSSData makes EventGNSSData send a resumed notice with the next message.
        /// </summary>
        private void InformGNSSDataInterrupted()
        {
            HasGNSSData = false;
            lock(m_ClientsLock)
            {
                foreach(IGNSSClient client in m_Clients)
                {
                    if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                        client.GNSSDataInterruptedAsync();
                }
            }
        }

        private void InformGNSSSkyPlotInterrupted()
        {
            HasGNSSData = false;
            lock(m_ClientsLock)
            {
                foreach(IGNSSClient client in m_Clients)
                {
                    if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                        client.GNSSSkyPlotInterruptedAsync();
                }
            }
        }

        /// <summary>
        /// Called only from EventGNSSData when HasGNSSData is false, so clients get one resumed
        /// notice per interruption.
        /// </summary>
        private void InformGNSSDataResumed()
        {
            HasGNSSData = true;
            lock(m_ClientsLock)
            {
                foreach(IGNSSClient client in m_Clients)
                {
                    if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                        client.GNSSDataResumedAsync();
                }
            }
        }

        /// <summary>
        /// Reached only when a ConnectTimeout request is processed.
        /// </summary>
        private void InformGNSSConnectionTimedOut()
        {
            lock(m_ClientsLock)
            {
                foreach(IGNSSClient client in m_Clients)
                {
                    if((client.ActiveWhileAsleep && m_boInSleep) || m_boInSleep == false)
                        client.GNSSConnectionTimedOut();
                }
            }
        }
    }
}
