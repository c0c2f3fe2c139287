// Stand-in for Android.Views, Android.Widget and Android.Text: views hold their state and raise the touch and key events a host delivers; nothing is drawn.
using System;

namespace Android.Views
{
    public enum WindowFeatures { ActionBar = 8, NoTitle = 1 }

    public class Window : Java.Lang.Object
    {
        public View DecorView { get; } = new View(App.Application.Context);

        /// <summary>
        /// Always true and has no effect, while Android throws when a feature is requested after
        /// content is added.
        /// </summary>
        public bool RequestFeature(WindowFeatures featureId) => true;
    }

    public interface IMenuItem
    {
        int ItemId { get; }
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public enum Keycode { DpadLeft = 21, DpadRight = 22, Enter = 66, Back = 4 }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(MotionEventActions action) { Action = action; }

        public MotionEventActions Action { get; }
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }

        public KeyEventActions Action { get; }

        public Keycode KeyCode { get; }
    }

    public class View : Java.Lang.Object
    {
        public View(Content.Context context) { Context = context; }

        public Content.Context Context { get; }

        public IBinder WindowToken { get; } = new IBinder();

        public event EventHandler<TouchEventArgs> Touch;

        public event EventHandler<KeyEventArgs> KeyPress;

        /// <summary>Delivers a touch as the screen would; true when a handler took it.</summary>
        public bool DispatchTouch(MotionEventActions action)
        {
            var args = new TouchEventArgs(new MotionEvent(action));
            Touch?.Invoke(this, args);
            return Touch != null && args.Handled;
        }

        /// <summary>Delivers a key as the keyboard would; true when a handler took it.</summary>
        public bool DispatchKey(KeyEventActions action, Keycode code)
        {
            var args = new KeyEventArgs(new KeyEvent(action, code));
            KeyPress?.Invoke(this, args);
            return args.Handled;
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(MotionEvent e) { Event = e; Handled = true; }

            public MotionEvent Event { get; }

            public bool Handled { get; set; }
        }

        public class KeyEventArgs : EventArgs
        {
            /// <summary>
            /// Handled starts false here, while Xamarin.Android's KeyPress arguments start as
            /// handled, so there a handler that leaves Handled alone still consumes the key.
            /// </summary>
            public KeyEventArgs(KeyEvent e) { Event = e; }

            public KeyEvent Event { get; }

            public bool Handled { get; set; }
        }

        public class IBinder : Java.Lang.Object, OS.IBinder
        {
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Content.Context context) : base(context) { }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    public class InputMethodManager : Java.Lang.Object
    {
        public bool KeyboardShown { get; private set; }

        public static InputMethodManager FromContext(Content.Context context) => new InputMethodManager();

        public bool HideSoftInputFromWindow(OS.IBinder windowToken, HideSoftInputFlags flags)
        {
            KeyboardShown = false;
            return true;
        }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { ClassText = 1, ClassNumber = 2, NumberFlagSigned = 0x1000, NumberFlagDecimal = 0x2000 }

    public interface IKeyListener
    {
    }
}

namespace Android.Text.Method
{
    public class DigitsKeyListener : Java.Lang.Object, IKeyListener
    {
        public string Accepted { get; private set; }

        public static DigitsKeyListener GetInstance(string accepted) => new DigitsKeyListener { Accepted = accepted };
    }
}

namespace Android.Widget
{
    public class TextView : Views.View
    {
        public TextView(Content.Context context) : base(context) { }

        public string Text { get; set; }

        public Graphics.Color TextColor { get; private set; }

        public void SetTextColor(Graphics.Color color) { TextColor = color; }
    }

    public class EditText : TextView
    {
        public EditText(Content.Context context) : base(context) { }

        public Text.IKeyListener KeyListener { get; set; }

        public Text.InputTypes InputType { get; set; }
    }

    public class FrameLayout : Views.ViewGroup
    {
        public FrameLayout(Content.Context context) : base(context) { }
    }

    public class VideoView : Views.View
    {
        public VideoView(Content.Context context) : base(context) { }

        public MediaController MediaController { get; private set; }

        public void SetMediaController(MediaController controller) { MediaController = controller; }
    }

    public class MediaController : FrameLayout
    {
        public MediaController(Content.Context context) : base(context) { }

        public MediaController(Content.Context context, Util.IAttributeSet attrs) : base(context) { }

        public MediaController(Content.Context context, bool useFastForward) : base(context) { }

        protected MediaController(IntPtr javaReference, Runtime.JniHandleOwnership transfer) : base(App.Application.Context) { }

        public Views.View Anchor { get; private set; }

        public bool IsShowing { get; private set; }

        public void SetAnchorView(Views.View view) { Anchor = view; }

        public virtual void Show() { Show(3000); }

        /// <summary>
        /// The timeout is ignored and the controller stays shown until Hide, while Android hides it
        /// once the timeout passes (0 keeps it up).
        /// </summary>
        public virtual void Show(int timeout) { IsShowing = true; }

        public virtual void Hide() { IsShowing = false; }

        public sealed override void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) { }
    }
}
