/*
 * Renders an audio field for a form: a row of round buttons to record, stop, pick from the library
 * and delete, plus a play icon, a cloud download icon, a spinner, a name label and a running-time
 * label. The control does no audio work itself: each press is re-raised as a public event, and the
 * host answers by setting SoundSource, SoundName, IsRecording and IsDownloading. OnPropertyChanged
 * turns those changes into visibility and text updates on the main thread.
 * UpdateIconsVisibilityAccordingToSource decides from SoundSource whether to show play, download
 * or nothing, and ClearAllEventHandlers detaches every subscriber.
 */
using System;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Xamarin.Forms;
namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public class CustomFormAudio : CustomFormEntryAbstract
    {
        //Properties
        public static readonly BindableProperty SoundSourceProperty =
               BindableProperty.Create(propertyName: "SoundSource",
                                       returnType: typeof(string),
                                       declaringType: typeof(CustomFormAudio),
                                       defaultValue: null);
        /// <summary>
        /// True switches to the stop button and starts the elapsed-time counter from zero; false
        /// restores the record and library buttons and stops the counter.
        /// </summary>
        public static readonly BindableProperty IsRecordingProperty =
               BindableProperty.Create(propertyName: "IsRecording",
                                       returnType: typeof(bool),
                                       declaringType: typeof(CustomFormAudio),
                                       defaultValue: false);

        /// <summary>
        /// While true, the spinner replaces both sound icons; going back to false re-derives the
        /// icons from SoundSource.
        /// </summary>
        public static readonly BindableProperty IsDownloadingProperty =
               BindableProperty.Create(propertyName: "IsDownloading",
                                       returnType: typeof(bool),
                                       declaringType: typeof(CustomFormAudio),
                                       defaultValue: false);

        /// <summary>
        /// Text for the name label; emptied automatically when SoundSource becomes null or empty.
        /// </summary>
        public static readonly BindableProperty SoundNameProperty =
                  BindableProperty.Create(propertyName: "SoundName",
                                          returnType: typeof(string),
                                          declaringType: typeof(CustomFormAudio),
                                          defaultValue: null);


        public string SoundSource
        {
            get => (string)GetValue(SoundSourceProperty);
            set => SetValue(SoundSourceProperty, value);
        }
        public bool IsRecording
        {
            get => (bool)GetValue(IsRecordingProperty);
            set => SetValue(IsRecordingProperty, value);
        }

        public bool IsDownloading
        {
            get => (bool)GetValue(IsDownloadingProperty);
            set => SetValue(IsDownloadingProperty, value);
        }
        public string SoundName
        {
            get => (string)GetValue(SoundNameProperty);
            set => SetValue(SoundNameProperty, value);
        }

        //Items to display
        readonly ImageButton soundIcon = new ImageButton { Source = ImageSource.FromFile("icon_Play_White.png"), HeightRequest = 80, WidthRequest = 80, BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.Center, IsVisible = false };
        /// <summary>
        /// All display items start hidden except the record and library buttons and the action row;
        /// the property-change handling toggles them from then on.
        /// </summary>
        readonly ImageButton soundCloudIcon = new ImageButton { Source = ImageSource.FromFile("icon_Sound_Cloud.png"), HeightRequest = 80, WidthRequest = 80, BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.Center, IsVisible = false };
        readonly AutoSizeLabel recordingNameLabel = new AutoSizeLabel() { HorizontalOptions = LayoutOptions.Center, IsVisible = false };
        readonly AutoSizeLabel recordingTimeLabel = new AutoSizeLabel() { HorizontalOptions = LayoutOptions.Center, IsVisible = false };

        readonly CustomActivityIndicator downloadingActivityIndicator = new CustomActivityIndicator { HeightRequest = 30, WidthRequest = 30, HorizontalOptions = LayoutOptions.Center, IsVisible = false };
        /// <summary>
        /// Horizontal row for the four round action buttons, padded at each end by expanding
        /// ContentViews so the buttons stay centered.
        /// </summary>
        StackLayout actionsForAudio = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), Spacing = 20 };

        ImageButton ActionRecordAudio = new ImageButton { HeightRequest = 40, WidthRequest = 40, CornerRadius = 20, BorderWidth = 1, BorderColor = Color.Black, BackgroundColor = Color.Transparent, Source = ImageSource.FromFile("button_Record_Sound.png") };
        ImageButton ActionStopRecord = new ImageButton { HeightRequest = 40, WidthRequest = 40, CornerRadius = 20, BorderWidth = 1, BorderColor = Color.Black, BackgroundColor = Color.Transparent, Source = ImageSource.FromFile("button_Record_Stop.png"), IsVisible = false };
        ImageButton ActionFromAudioLibrary = new ImageButton { HeightRequest = 40, WidthRequest = 40, CornerRadius = 20, BorderWidth = 1, BorderColor = Color.Black, BackgroundColor = Color.Transparent, Source = ImageSource.FromFile("button_Record_Library.png") };
        ImageButton ActionDeleteAudio = new ImageButton { HeightRequest = 40, WidthRequest = 40, CornerRadius = 20, BorderWidth = 1, BorderColor = Color.Black, BackgroundColor = Color.Transparent, Source = ImageSource.FromFile("icon_Clear_Attribute.png"), IsVisible = false };

        /// <summary>
        /// A new timer is created each time recording starts and stopped when it ends;
        /// ellapsedMilliSeconds restarts at zero and grows by 100 per tick.
        /// </summary>
        CancellableTimer recordingTimer;
        int ellapsedMilliSeconds;

        public event EventHandler SoundSourceChanged;
        public event EventHandler StartRecordingTapped;
        public event EventHandler StopRecordingTapped;
        public event EventHandler GetRecordingTapped;
        public event EventHandler DeleteRecordingTapped;
        public event EventHandler DownloadRecordingTapped;
        public event EventHandler StartPlayerTapped;

        public CustomFormAudio()
        {
            ActionRecordAudio.BindingContext = this;
            ActionRecordAudio.SetBinding(RoundSwitchButton.IsOnProperty, "IsRecording");
            // Each inner button's Clicked is re-raised as the matching public event with this
            // control as sender, so subscribers never see the inner button, and the ?. call does
            // nothing once an event has no subscribers.
            ActionRecordAudio.Clicked += (object sender, EventArgs e) => StartRecordingTapped?.Invoke(this, e);
            ActionStopRecord.Clicked += (object sender, EventArgs e) => StopRecordingTapped?.Invoke(this, e);
            ActionFromAudioLibrary.Clicked += (object sender, EventArgs e) => GetRecordingTapped?.Invoke(this, e);
            ActionDeleteAudio.Clicked += (object sender, EventArgs e) => DeleteRecordingTapped?.Invoke(this, e);
            soundCloudIcon.Clicked += (object sender, EventArgs e) => DownloadRecordingTapped?.Invoke(this, e);
            
            // Children go in this order: cloud icon and spinner, play icon, name label, time
            // label, action row, and finally the WarningLabel from the base class.
            Children.Add(soundCloudIcon);
            Children.Add(downloadingActivityIndicator);

            soundIcon.Clicked += (object sender, EventArgs e) => StartPlayerTapped?.Invoke(this, e);

            Children.Add(soundIcon);
            Children.Add(recordingNameLabel);
            Children.Add(recordingTimeLabel);

            // Expanding empty views on both sides share the spare width equally, centering the
            // buttons in the row.
            actionsForAudio.Children.Add(new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand });
            actionsForAudio.Children.Add(ActionRecordAudio);
            actionsForAudio.Children.Add(ActionStopRecord);
            actionsForAudio.Children.Add(ActionFromAudioLibrary);
            actionsForAudio.Children.Add(ActionDeleteAudio);
            actionsForAudio.Children.Add(new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand });
            Children.Add(actionsForAudio);
            Children.Add(WarningLabel);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            // Base handling runs first; the rest is posted to the main thread, so changes set from
            // a background thread still touch the views on the UI thread, and each branch reads
            // the property values current when the post runs, not at the moment of change.
            base.OnPropertyChanged(propertyName);
            Device.BeginInvokeOnMainThread(() => {
                if (propertyName == SoundSourceProperty.PropertyName)
                {
                    // Icons are updated before SoundSourceChanged fires, so handlers see the
                    // control already in its new state.
                    UpdateIconsVisibilityAccordingToSource();
                    SoundSourceChanged?.Invoke(this, null);
                }
                else if (propertyName == IsRecordingProperty.PropertyName)
                {
                    // The name label shows the localized recording text while recording; the else
                    // branch blanks the text but leaves the label visible.
                    ActionRecordAudio.IsVisible = !IsRecording;
                    ActionStopRecord.IsVisible = IsRecording;
                    recordingNameLabel.IsVisible = true;
                    recordingNameLabel.Text = Language.Collecting_Sound_Recording;

                    if (IsRecording)
                    {
                        ActionStopRecord.IsVisible = recordingTimeLabel.IsVisible = true;
                        ActionRecordAudio.IsVisible = ActionFromAudioLibrary.IsVisible = ActionDeleteAudio.IsVisible = false;
                        soundIcon.IsVisible = soundCloudIcon.IsVisible = false;

                        // Each tick adds 100 and posts a label update; for example, after 654
                        // ticks the count is 65400 ms and the label shows 00:01:05.4.
                        ellapsedMilliSeconds = 0;
                        recordingTimer = new CancellableTimer(TimeSpan.FromSeconds(0.1), () =>
                        {
                            ellapsedMilliSeconds += 100;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                recordingTimeLabel.Text = TimeSpan.FromMilliseconds(ellapsedMilliSeconds).ToString("hh\\:mm\\:ss\\.f");
                            });
                        }, true, true);
                    }
                    else
                    {
                        ActionStopRecord.IsVisible = recordingTimeLabel.IsVisible = false;
                        ActionRecordAudio.IsVisible = ActionFromAudioLibrary.IsVisible = true;
                        // Delete reappears only if a source is already set when recording stops.
                        ActionDeleteAudio.IsVisible = !string.IsNullOrEmpty(SoundSource);
                        recordingNameLabel.Text = "";
                        // The null-conditional keeps this working when no recording was ever
                        // started.
                        recordingTimer?.Stop();
                    }
                }
                else if (propertyName == IsDownloadingProperty.PropertyName)
                {
                    if (IsDownloading)
                    {
                        downloadingActivityIndicator.IsVisible = true;
                        downloadingActivityIndicator.IsRunning = true;
                        soundCloudIcon.IsVisible = soundIcon.IsVisible = false;
                    }
                    else
                    {
                        downloadingActivityIndicator.IsRunning = false;
                        downloadingActivityIndicator.IsVisible = false;
                        // Re-derives the icons, so a finished download whose file now exists shows
                        // the play icon instead of the cloud.
                        UpdateIconsVisibilityAccordingToSource();
                    }
                }
                else if (propertyName == SoundNameProperty.PropertyName)
                {
                    recordingNameLabel.Text = SoundName;
                }
                else if (propertyName == CustomFormEntryAbstract.StatusProperty.PropertyName)
                {
                    // Both invalid states tint the action row a translucent red (alpha 0x33 in the
                    // ARGB hex); every other status clears the tint.
                    if (Status == EntryStatusEnum.INVALID || Status == EntryStatusEnum.INVALID_AND_CHANGED)
                    {
                        actionsForAudio.BackgroundColor = Color.FromHex("#33FF3333");
                    }
                    else
                    {
                        actionsForAudio.BackgroundColor = Color.Transparent;
                    }
                }
            });
        }

        /// <summary>
        /// Picks one of three states from SoundSource. Null or empty hides both icons and the name
        /// label. A path that File.Exists finds on this device shows the play icon and name.
        /// Anything else shows the cloud icon, whose tap raises DownloadRecordingTapped.
        /// </summary>
        void UpdateIconsVisibilityAccordingToSource()
        {
            if (string.IsNullOrEmpty(SoundSource))
            {
                soundCloudIcon.IsVisible = false;
                soundIcon.IsVisible = recordingNameLabel.IsVisible = false;
            }
            else if (System.IO.File.Exists(SoundSource))
            {
                soundCloudIcon.IsVisible = false;
                soundIcon.IsVisible = recordingNameLabel.IsVisible = true;
            }
            else
            {
                soundCloudIcon.IsVisible = true;
                soundIcon.IsVisible = recordingNameLabel.IsVisible = false;
            }

            ActionDeleteAudio.IsVisible = !string.IsNullOrEmpty(SoundSource);
            // Clearing SoundName raises its own property change, which posts another main-thread
            // update that blanks the name label.
            if (string.IsNullOrEmpty(SoundSource)) SoundName = "";
        }

        /// <summary>
        /// Empties each of the seven public events by removing every delegate in a snapshot of its
        /// invocation list; the inner buttons stay wired, but their forwarding finds no
        /// subscribers.
        /// </summary>
        public override void ClearAllEventHandlers()
        {
            if (StartRecordingTapped != null)
            {
                var handlers = StartRecordingTapped?.GetInvocationList();
                foreach (var item in handlers)
                {
                    StartRecordingTapped -= (EventHandler)item;
                }
            }
            if (StopRecordingTapped != null)
            {
                var handlers = StopRecordingTapped?.GetInvocationList();
                foreach (var item in handlers)
                {
                    StopRecordingTapped -= (EventHandler)item;
                }
            }
            if (GetRecordingTapped != null)
            {
                var handlers = GetRecordingTapped?.GetInvocationList();
                foreach (var item in handlers)
                {
                    GetRecordingTapped -= (EventHandler)item;
                }
            }
            if (DeleteRecordingTapped != null)
            {
                var handlers = DeleteRecordingTapped?.GetInvocationList();
                foreach (var item in handlers)
                {
                    DeleteRecordingTapped -= (EventHandler)item;
                }
            }
            if (SoundSourceChanged != null)
            {
                var handlers = SoundSourceChanged?.GetInvocationList();
                foreach (var item in handlers)
                {
                    SoundSourceChanged -= (EventHandler)item;
                }
            }
            if (DownloadRecordingTapped != null)
            {
                var handlers = DownloadRecordingTapped?.GetInvocationList();
                foreach (var item in handlers)
                {
                    DownloadRecordingTapped -= (EventHandler)item;
                }
            }
            if (StartPlayerTapped != null)
            {
                var handlers = StartPlayerTapped?.GetInvocationList();
                foreach (var item in handlers)
                {
                    StartPlayerTapped -= (EventHandler)item;
                }
            }
        }
    }
}
