/*
 * Android renderers for the app's custom Xamarin.Forms controls, registered by the ExportRenderer
 * attributes above. The media element renderer attaches a media controller that stays on screen to
 * its VideoView. Once the player is prepared, it applies looping and autoplay and sets the
 * playback state. The two entry renderers act only when they first get an element: one limits
 * typing to numeric characters, the other swallows D-pad left/right key-downs. The label and
 * round-button renderers subscribe to native touch events only when the element has pressed or
 * released gesture recognizers. On each touch phase they run the commands of the matching
 * recognizers.
 */
using Android.Content;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Application = Xamarin.Forms.Application;
using Color = Android.Graphics.Color;
using View = Android.Views.View;
using ViewGroup = Android.Views.ViewGroup;
using Android.Widget;
using Torvoza.Mobile.Application.EZCollector.CustomControls;
using static Android.Views.View;
using Android.Media;
using Java.Lang;
using System;
using Android.Views;
using Android.Util;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.CommunityToolkit.Extensions;

[assembly: ExportRenderer(typeof(Torvoza.Mobile.Application.EZCollector.CustomControls.CustomMediaElement), typeof(Torvoza.Mobile.Application.EZCollector.Droid.CustomRenderers.CustomMediaElementRenderer))]
[assembly: ExportRenderer(typeof(Torvoza.Mobile.Application.EZCollector.CustomControls.CustomNumericEntry), typeof(Torvoza.Mobile.Application.EZCollector.Droid.CustomRenderers.CustomNumericEntryRender))]
[assembly: ExportRenderer(typeof(Torvoza.Mobile.Application.EZCollector.CustomControls.CustomTabletTextEntry), typeof(Torvoza.Mobile.Application.EZCollector.Droid.CustomRenderers.CustomTabletTextEntryRender))]
[assembly: ExportRenderer(typeof(Torvoza.Mobile.Application.EZCollector.CustomControls.LabelPressedEffect), typeof(Torvoza.Mobile.Application.EZCollector.Droid.CustomRenderers.LabelPressedEffectRender))]
[assembly: ExportRenderer(typeof(Torvoza.Mobile.Application.EZCollector.CustomControls.RoundButtonSvg), typeof(Torvoza.Mobile.Application.EZCollector.Droid.CustomRenderers.RoundButtonSvgRender))]

namespace Torvoza.Mobile.Application.EZCollector.Droid.CustomRenderers
{
    /// <summary>
    /// Renderer for CustomMediaElement that implements the prepared listener itself, so it can set
    /// up the player once the media is ready.
    /// </summary>
    public class CustomMediaElementRenderer : MediaElementRenderer, MediaPlayer.IOnPreparedListener
    {
        public CustomMediaElementRenderer(Context context) : base(context)
        {
            // The fields controller, view and mediaPlayer are inherited. The constructor puts
            // CustomMediaController in place so the playback controls use the no-auto-hide
            // behaviour defined below.
            controller = new CustomMediaController(base.Context); 
            // Anchoring to the renderer places the controller's window relative to this view
            // before it is attached to the VideoView.
            controller.SetAnchorView(this);
            ((VideoView)view).SetMediaController(controller);
        }

        /// <summary>
        /// Casts the element to its controller interface so the media-opened notification and
        /// CurrentState can be set. It is null when no element is attached.
        /// </summary>
        IMediaElementController Controller => MediaElement;
        void MediaPlayer.IOnPreparedListener.OnPrepared(MediaPlayer mp)
        {
            // If the controller, the player or the element is missing, the callback ends here and
            // changes no state.
            if (Controller == null || mp == null || MediaElement == null)
            {
                return;
            }

            Controller.OnMediaOpened();

            UpdateLayoutParameters();

            // Keeps the prepared player in the inherited field before the volume and speed updates
            // run.
            mediaPlayer = mp;
            UpdateVolume();
            UpdateSpeed();
            mp.Looping = MediaElement.IsLooping;
            // Rewinds to the start every time the player is prepared, so a newly opened source
            // begins at position zero.
            mp.SeekTo(0);

            // A timeout of 0 keeps the controls shown until they are hidden, and Hide is
            // overridden below to do nothing.
            controller?.Show(0);
            //was AutoPlay set? If it was, we set play
            if (MediaElement.AutoPlay)
            {
                // With AutoPlay, playback starts at once and the state becomes Playing. Otherwise
                // the state becomes Paused with the player held at position 0.
                mediaPlayer.Start();//play
                Controller.CurrentState = MediaElementState.Playing;
                return;
            }
            //I'm just going to assume if they are using Pause, then go with it
            Controller.CurrentState = MediaElementState.Paused;
        }
    }

    /// <summary>
    /// MediaController whose controls stay on screen. Show() without arguments becomes Show(0),
    /// which has no timeout, and Hide() does nothing, so the base Hide in Dispose is the only
    /// remaining hide.
    /// </summary>
    public class CustomMediaController : MediaController
    {
        public CustomMediaController(Context context) : base(context)
        {
        }

        public CustomMediaController(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CustomMediaController(Context context, bool useFastForward) : base(context, useFastForward)
        {
        }

        /// <summary>
        /// JNI constructor that the Xamarin runtime uses when it wraps an existing Java object.
        /// </summary>
        protected CustomMediaController(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Empty override, so Hide requests leave the controls visible.
        /// </summary>
        public override void Hide()
        {
        }
        protected override void Dispose(bool disposing)
        {
            // Calls the base Hide directly, bypassing the empty override, so the controller's
            // window is removed before the object is disposed.
            base.Hide();
            base.Dispose(disposing);
        }
        public override void Show()
        {
            base.Show(0);
        }
    }

    /// <summary>
    /// Class to restrict numeric entry 
    /// </summary>
    public class CustomNumericEntryRender : EntryRenderer
    {
        public CustomNumericEntryRender(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // Initial setting (for ex at EditUser)
            if (e.OldElement != null || this.Element == null)
            { return; }

            // Requests a numeric keyboard that allows a decimal mark and a sign. It is applied
            // only when the renderer first receives an element (no old element and a current one).
            Control.InputType = Android.Text.InputTypes.ClassNumber | Android.Text.InputTypes.NumberFlagDecimal | Android.Text.InputTypes.NumberFlagSigned;
            // Limits accepted characters to digits, the current culture's decimal separator and
            // the minus sign. For example, with a culture whose separator is "," the allowed set
            // is "1234567890,-", so "." is rejected.
            Control.KeyListener = Android.Text.Method.DigitsKeyListener.GetInstance("1234567890" + System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "-");
        }
    }

    /// <summary>
    /// Entry renderer that keeps D-pad left/right key-downs from reaching the native EditText.
    /// </summary>
    public class CustomTabletTextEntryRender : EntryRenderer
    {
        public CustomTabletTextEntryRender(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // Initial setting (for ex at EditUser)
            if (e.OldElement != null || this.Element == null)
            { return; }

            // Subscribed only on first attachment, so the handler is added once per renderer.
            Control.KeyPress += NativeEditText_KeyPress;
        }

        private void NativeEditText_KeyPress(object sender, KeyEventArgs e)
        {
            // Reference : https://stackoverflow.com/questions/44980308/navigating-through-entry-mapped-controls-by-using-dpad-via-bluetooth-remote-cont?rq=1

            if (e.Event.Action == Android.Views.KeyEventActions.Down)
            {
                // Disable left and right remote control key
                if (e.Event.KeyCode == Android.Views.Keycode.DpadRight || e.Event.KeyCode == Android.Views.Keycode.DpadLeft)
                {
                    // Marking the event handled consumes the key, so the EditText does not process
                    // it.
                    e.Handled = true;
                    return;
                }
            }

            // Every other key, and the key-up of left/right, goes on to default handling.
            e.Handled = false;
        }
    }
    /// <summary>
    /// Label renderer that greys the text while pressed and runs the commands of
    /// PressedGestureRecognizer and ReleasedGestureRecognizer instances from native touch events.
    /// </summary>
    public class LabelPressedEffectRender : LabelRenderer
    {
        [System.Security.SecuritySafeCritical]

        public LabelPressedEffectRender(Context context) : base(context)
        {
        }

        [System.Security.SecuritySafeCritical]

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            // Initial setting
            if (e.OldElement == null)
            {
                // A label with no gesture recognizers never gets a touch handler.
                if (e.NewElement.GestureRecognizers.Any() == false)
                { return; } // When this Gesture not used. 

                // The check uses exact GetType equality, so subclasses of the two recognizer types
                // neither cause the subscription nor have their commands run.
                if (e.NewElement.GestureRecognizers.Any(x => x.GetType() == typeof(PressedGestureRecognizer) || x.GetType() == typeof(ReleasedGestureRecognizer)))
                {
                    Control.Touch += Control_Touch;
                }
            }
        }

        [System.Security.SecuritySafeCritical]

        void Control_Touch(object sender, TouchEventArgs e)
        {
            // Down turns the text light grey and runs pressed commands. Up and Cancel set the text
            // to black and run released commands, so a cancelled touch still fires the release.
            // Other actions, such as Move, are ignored.
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    Control.SetTextColor(Color.LightGray);

                    foreach (var gest in Element.GestureRecognizers.Where(x => x.GetType() == typeof(PressedGestureRecognizer)))
                    {
                        PressedGestureRecognizer gestRealized = gest as PressedGestureRecognizer;

                        // If command has a parameter, execute it as CommandParameter
                        if (gestRealized != null)
                        {
                            if (gestRealized.Command != null)
                            {
                                // Each matching recognizer runs in list order with its own
                                // CommandParameter, and CanExecute is not checked.
                                gestRealized.Command.Execute(gestRealized.CommandParameter);
                            }
                        }
                    }
                    break;
                case MotionEventActions.Up:
                case MotionEventActions.Cancel:
                    Control.SetTextColor(Color.Black);

                    foreach (var gest in Element.GestureRecognizers.Where(x => x.GetType() == typeof(ReleasedGestureRecognizer)))
                    {
                        ReleasedGestureRecognizer gestRealized = gest as ReleasedGestureRecognizer;

                        // If command has a parameter, execute it as CommandParameter
                        if (gestRealized != null)
                        {
                            if (gestRealized.Command != null)
                            {
                                gestRealized.Command.Execute(gestRealized.CommandParameter);
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }
    }
    /// <summary>
    /// A color button with a circular SVG overlay
    /// </summary>
    public class RoundButtonSvgRender : ViewRenderer<RoundButtonSvg, View>
    {
        [System.Security.SecuritySafeCritical]
        public RoundButtonSvgRender(Context context) : base(context)
        {
        }

        [System.Security.SecuritySafeCritical]
        protected override void OnElementChanged(ElementChangedEventArgs<RoundButtonSvg> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                // A bare Android View is the native control, created only when none exists yet, so
                // the Touch subscription below has a target.
                SetNativeControl(new View(Context));
            }


            // Initial setting
            if (e.OldElement == null)
            {
                if (e.NewElement.GestureRecognizers.Any() == false)
                { return; }
                // Touch is subscribed only when a pressed or released recognizer is present. A
                // button that has only a TapGestureRecognizer gets no handler, so this renderer
                // never runs its tap commands.
                if (e.NewElement.GestureRecognizers.Any(x => x.GetType() == typeof(PressedGestureRecognizer) || x.GetType() == typeof(ReleasedGestureRecognizer)))
                {
                    Control.Touch += Control_Touch;
                }
            }
        }

        [System.Security.SecuritySafeCritical]
        void Control_Touch(object sender, TouchEventArgs e)
        {
            // Down runs pressed commands. Up runs released commands and then tap commands, so a
            // tap fires when the finger lifts, after the release. Cancel runs only released
            // commands, so a touch that a parent takes over, for example for scrolling, never
            // triggers the tap.
            switch (e.Event.Action)
            {
                case MotionEventActions.Down:
                    foreach (var gest in Element.GestureRecognizers.Where(x => x.GetType() == typeof(PressedGestureRecognizer)))
                    {
                        PressedGestureRecognizer gestRealized = gest as PressedGestureRecognizer;
                        // If command has a parameter, execute it as CommandParameter

                        if (gestRealized != null)
                        {
                            if (gestRealized.Command != null)
                            {
                                gestRealized.Command.Execute(gestRealized.CommandParameter);
                            }
                        }
                    }
                    break;
                case MotionEventActions.Up:
                    foreach (var gest in Element.GestureRecognizers.Where(x => x.GetType() == typeof(ReleasedGestureRecognizer)))
                    {
                        ReleasedGestureRecognizer gestRealized = gest as ReleasedGestureRecognizer;
                        // If command has a parameter, execute it as CommandParameter

                        if (gestRealized != null)
                        {
                            if (gestRealized.Command != null)
                            {
                                gestRealized.Command.Execute(gestRealized.CommandParameter);
                            }
                        }
                    }

                    // Tap recognizers run here straight from the Up event, in list order, after
                    // every released command.
                    foreach (var gest in Element.GestureRecognizers.Where(x => x.GetType() == typeof(TapGestureRecognizer)))
                    {
                        TapGestureRecognizer gestRealized = gest as TapGestureRecognizer;
                        // If command has a parameter, execute it as CommandParameter

                        if (gestRealized != null)
                        {
                            if (gestRealized.Command != null)
                            {
                                gestRealized.Command.Execute(gestRealized.CommandParameter);
                            }
                        }
                    }
                    break;
                case MotionEventActions.Cancel:
                    foreach (var gest in Element.GestureRecognizers.Where(x => x.GetType() == typeof(ReleasedGestureRecognizer)))
                    {
                        ReleasedGestureRecognizer gestRealized = gest as ReleasedGestureRecognizer;

                        // If command has a parameter, execute it as CommandParameter
                        if (gestRealized != null)
                        {
                            if (gestRealized.Command != null)
                            {
                                gestRealized.Command.Execute(gestRealized.CommandParameter);
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
