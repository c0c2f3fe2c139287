// Stands in for Xamarin.CommunityToolkit's MediaElement and MediaSource: the player's state as the app and its renderer set it; no media is decoded or played.
using System;
using Xamarin.CommunityToolkit.Core;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Core
{
    public abstract class MediaSource : Element
    {
        /// <summary>
        /// Only files are made here; the toolkit's MediaSource also offers FromUri and converts
        /// from a string or a Uri.
        /// </summary>
        public static MediaSource FromFile(string file) => new FileMediaSource { File = file };
    }

    public sealed class FileMediaSource : MediaSource
    {
        public static readonly BindableProperty FileProperty = BindableProperty.Create(nameof(File), typeof(string), typeof(FileMediaSource), null);

        public string File
        {
            get { return (string)GetValue(FileProperty); }
            set { SetValue(FileProperty, value); }
        }

        public override string ToString() => "File: " + File;
    }
}

namespace Xamarin.CommunityToolkit.UI.Views
{
    public enum MediaElementState
    {
        Closed,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
    }

    // What the platform renderer reports back to the element.
    public interface IMediaElementController
    {
        MediaElementState CurrentState { get; set; }

        TimeSpan? Duration { get; set; }

        TimeSpan Position { get; set; }

        void OnMediaOpened();
    }

    public class MediaElement : View, IMediaElementController
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(MediaSource), typeof(MediaElement), null,
            propertyChanging: (bindable, oldValue, newValue) => ((MediaElement)bindable).OnSourceChanging((MediaSource)newValue));
        public static readonly BindableProperty AutoPlayProperty = BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(MediaElement), true);
        public static readonly BindableProperty IsLoopingProperty = BindableProperty.Create(nameof(IsLooping), typeof(bool), typeof(MediaElement), false);
        public static readonly BindableProperty ShowsPlaybackControlsProperty = BindableProperty.Create(nameof(ShowsPlaybackControls), typeof(bool), typeof(MediaElement), false);
        public static readonly BindableProperty CurrentStateProperty = BindableProperty.Create(nameof(CurrentState), typeof(MediaElementState), typeof(MediaElement), MediaElementState.Closed);
        public static readonly BindableProperty DurationProperty = BindableProperty.Create(nameof(Duration), typeof(TimeSpan?), typeof(MediaElement), null);
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(TimeSpan), typeof(MediaElement), TimeSpan.Zero);

        public MediaElement()
        {
        }

        public MediaSource Source
        {
            get { return (MediaSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public bool AutoPlay
        {
            get { return (bool)GetValue(AutoPlayProperty); }
            set { SetValue(AutoPlayProperty, value); }
        }

        public bool IsLooping
        {
            get { return (bool)GetValue(IsLoopingProperty); }
            set { SetValue(IsLoopingProperty, value); }
        }

        public bool ShowsPlaybackControls
        {
            get { return (bool)GetValue(ShowsPlaybackControlsProperty); }
            set { SetValue(ShowsPlaybackControlsProperty, value); }
        }

        public MediaElementState CurrentState
        {
            get { return (MediaElementState)GetValue(CurrentStateProperty); }
            private set { SetValue(CurrentStateProperty, value); }
        }

        public TimeSpan? Duration
        {
            get { return (TimeSpan?)GetValue(DurationProperty); }
            private set { SetValue(DurationProperty, value); }
        }

        public TimeSpan Position
        {
            get { return (TimeSpan)GetValue(PositionProperty); }
            private set { SetValue(PositionProperty, value); }
        }

        MediaElementState IMediaElementController.CurrentState
        {
            get { return CurrentState; }
            set { CurrentState = value; }
        }

        TimeSpan? IMediaElementController.Duration
        {
            get { return Duration; }
            set { Duration = value; }
        }

        TimeSpan IMediaElementController.Position
        {
            get { return Position; }
            set { Position = value; }
        }

        public event EventHandler MediaOpened;

        public void Play()
        {
            // The state changes at once here, whereas the toolkit's Play, Pause and Stop only ask
            // the platform renderer, which then reports the new state back.
            if (Source != null)
                CurrentState = MediaElementState.Playing;
        }

        public void Pause()
        {
            if (CurrentState == MediaElementState.Playing)
                CurrentState = MediaElementState.Paused;
        }

        public void Stop()
        {
            if (CurrentState == MediaElementState.Playing || CurrentState == MediaElementState.Paused)
            {
                CurrentState = MediaElementState.Stopped;
                Position = TimeSpan.Zero;
            }
        }

        void IMediaElementController.OnMediaOpened() => MediaOpened?.Invoke(this, EventArgs.Empty);

        // A new source closes the current media before the renderer opens the new one.
        void OnSourceChanging(MediaSource source)
        {
            Position = TimeSpan.Zero;
            Duration = null;
            CurrentState = source == null ? MediaElementState.Closed : MediaElementState.Opening;
        }
    }
}
