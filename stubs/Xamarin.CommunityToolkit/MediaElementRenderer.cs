// Stands in for Xamarin.CommunityToolkit's Android MediaElementRenderer and FormsVideoView: a video view with its media controller; a source "prepares" at once (OnPrepared through MediaPlayer.IOnPreparedListener) and plays nothing.
using System.ComponentModel;
using Android.Content;
using Android.Media;
using Android.Widget;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(MediaElement), typeof(MediaElementRenderer))]

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class FormsVideoView : VideoView
    {
        public FormsVideoView(Context context) : base(context)
        {
        }
    }

    public class MediaElementRenderer : VisualElementRenderer<MediaElement>, MediaPlayer.IOnPreparedListener
    {
        protected MediaPlayer mediaPlayer;
        protected MediaController controller;
        protected FormsVideoView view;

        public MediaElementRenderer(Context context) : base(context)
        {
            view = new FormsVideoView(Context);
            controller = new MediaController(Context);
            controller.SetAnchorView(this);
            view.SetMediaController(controller);
        }

        protected MediaElement MediaElement { get; set; }

        IMediaElementController Controller => MediaElement;

        public override Android.Views.View View => view;

        protected override void OnElementChanged(ElementChangedEventArgs<MediaElement> e)
        {
            if (e.OldElement != null)
                e.OldElement.PropertyChanged -= OnElementPropertyChanged;
            MediaElement = e.NewElement;
            base.OnElementChanged(e);
            if (e.NewElement != null)
            {
                e.NewElement.PropertyChanged += OnElementPropertyChanged;
                if (e.NewElement.Source != null)
                    Prepare();
            }
        }

        /// <summary>
        /// Acts only on Source, IsLooping and CurrentState, and lets a change of volume, speed,
        /// aspect or size pass; the toolkit renderer applies those too.
        /// </summary>
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (MediaElement == null)
                return;
            if (e.PropertyName == MediaElement.SourceProperty.PropertyName)
            {
                if (MediaElement.Source != null)
                    Prepare();
            }
            else if (e.PropertyName == MediaElement.IsLoopingProperty.PropertyName)
            {
                if (mediaPlayer != null)
                    mediaPlayer.Looping = MediaElement.IsLooping;
            }
            else if (e.PropertyName == MediaElement.CurrentStateProperty.PropertyName && mediaPlayer != null)
            {
                if (MediaElement.CurrentState == MediaElementState.Playing && !mediaPlayer.IsPlaying)
                    mediaPlayer.Start();
                else if (MediaElement.CurrentState != MediaElementState.Playing && mediaPlayer.IsPlaying)
                    mediaPlayer.Pause();
            }
        }

        // The layout follows the element's bounds; nothing is drawn.
        protected void UpdateLayoutParameters()
        {
        }

        // The device has no audio output: volume and speed have nothing to act on.
        protected void UpdateVolume()
        {
        }

        protected void UpdateSpeed()
        {
        }

        // The video view prepares the source (no decoding happens) and reports it through the prepared listener, as Android does.
        void Prepare()
        {
            ((MediaPlayer.IOnPreparedListener)this).OnPrepared(new MediaPlayer());
        }

        void MediaPlayer.IOnPreparedListener.OnPrepared(MediaPlayer mp)
        {
            if (Controller == null || mp == null || MediaElement == null)
                return;
            Controller.OnMediaOpened();
            UpdateLayoutParameters();
            mediaPlayer = mp;
            UpdateVolume();
            UpdateSpeed();
            mp.Looping = MediaElement.IsLooping;
            if (MediaElement.AutoPlay)
            {
                mediaPlayer.Start();
                Controller.CurrentState = MediaElementState.Playing;
                return;
            }
            Controller.CurrentState = MediaElementState.Paused;
        }
    }
}
