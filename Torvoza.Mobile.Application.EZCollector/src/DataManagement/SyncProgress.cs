/*
 * Observable progress state for a multi-step sync: a step counter plus the byte counts within the
 * current step. SetNumberOfSteps starts a run at step 1, and SetReceivedBytes reports transfer
 * progress. Setting CurrentSyncStep to a new value moves on and resets both byte counts to zero.
 * DownloadUploadProgress and OverallProgress are computed on each read and announced through
 * PropertyChanged whenever the values they depend on change. IsFinished changes only when it is
 * set directly or through SetNumberOfSteps.
 */
using System.ComponentModel;

namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public class SyncProgress : INotifyPropertyChanged
    {
        private int _TotalSyncSteps = 0;
        private int _CurrentSyncStep = 0;
        private long _TotalBytesForCurrentStep = 0;
        private long _ReceivedBytesForCurrentStep = 0;
        private bool _IsFinished = false;

        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { }; //Wire a new empty delegate to avoid null check

        /// <summary>
        /// The step-counter setters skip values equal to the current field, so their assignments
        /// here raise nothing. The byte and IsFinished setters always raise events.
        /// </summary>
        public SyncProgress()
        {
            TotalSyncSteps = 0;
            CurrentSyncStep = 0;
            TotalBytesForCurrentStep = 0;
            ReceivedBytesForCurrentStep = 0;
            IsFinished = false;
        }

        public int TotalSyncSteps
        {
            get { return _TotalSyncSteps; }
            set
            {
                //Notify property changed only on value change
                if (_TotalSyncSteps != value)
                {
                    _TotalSyncSteps = value;
                    OnPropertyChanged("TotalSyncSteps");
                }
            }
        }

        public int CurrentSyncStep
        {
            get { return _CurrentSyncStep; }
            set
            {

                //Notify property changed only on value change
                if (_CurrentSyncStep != value)
                {
                    _CurrentSyncStep = value;
                    OnPropertyChanged("CurrentSyncStep");
                    //We also update the received bytes and notify the change since the current step changed
                    SetReceivedBytes(0, 0);
                    OnPropertyChanged("OverallProgress");
                }
            }
        }

        public long TotalBytesForCurrentStep
        {
            get { return _TotalBytesForCurrentStep; }
            set
            {
                // Unlike the step counters, there is no equality check here: every assignment
                // raises an event, even when the value is the same.
                _TotalBytesForCurrentStep = value;
                OnPropertyChanged("TotalBytesForCurrentStep");
            }
        }

        public long ReceivedBytesForCurrentStep
        {
            get { return _ReceivedBytesForCurrentStep; }
            set
            {
                _ReceivedBytesForCurrentStep = value; //We do not check if the value changed because this value will be changed for every packet so we need to be able to send the event every time
                OnPropertyChanged("ReceivedBytesForCurrentStep");
                OnPropertyChanged("DownloadUploadProgress");
                OnPropertyChanged("OverallProgress");
                OnPropertyChanged("IsFinished");
            }
        }

        public bool IsFinished
        {
            get { return _IsFinished; }
            set
            {
                _IsFinished = value;
                OnPropertyChanged("IsFinished");

            }
        }

        public float DownloadUploadProgress
        {
            get
            {
                // A zero or negative total, such as after the reset on a step change, gives 0
                // instead of dividing by zero. Example: 512 of 2048 bytes gives 0.25. The result
                // is not clamped, so more bytes received than expected gives a value above 1.
                if(TotalBytesForCurrentStep <= 0)
                {
                    return 0;
                }

                return (float)ReceivedBytesForCurrentStep / TotalBytesForCurrentStep;
            }
        }

        public float OverallProgress
        {
            get
            {
                if(TotalSyncSteps <= 0)
                {
                    return 0;
                }

                // Adds the steps completed before the current one to the current step's fraction,
                // then divides by the step count. Example: 4 steps, on step 2 with half its bytes
                // received, gives (1 + 0.5) / 4 = 0.375.
                return ((float)(_CurrentSyncStep -1) + DownloadUploadProgress) / (float)TotalSyncSteps;
            }
        }

        public void SetNumberOfSteps(int NbOfSteps)
        {
            TotalSyncSteps = NbOfSteps;
            // A zero or negative count leaves the step at 0, and OverallProgress then returns 0
            // through its own guard. Calling this again while already on step 1 raises no step
            // event and does not reset the byte counts, because the setter skips unchanged values.
            CurrentSyncStep = NbOfSteps > 0 ? 1 : 0;
            IsFinished = false;
        }

        public void SetReceivedBytes(long ReceivedBytes, long BytesToReceive)
        {
            // The total is set before the received count so that the derived progress events
            // raised by ReceivedBytesForCurrentStep already see the new total.
            TotalBytesForCurrentStep = BytesToReceive;
            ReceivedBytesForCurrentStep = ReceivedBytes;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
