// Stands in for Xamarin.CommunityToolkit.UI.Views' Popup (BasePopup, Popup<T>, Popup): a popup shown above the page, as Android shows it in a dialog; the popups on screen are kept in ShownPopups where a host reads them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class PopupDismissedEventArgs : EventArgs
    {
        public PopupDismissedEventArgs(object result, bool isLightDismissed)
        {
            Result = result;
            IsLightDismissed = isLightDismissed;
        }

        public object Result { get; }

        public bool IsLightDismissed { get; }
    }

    [ContentProperty("Content")]
    public abstract class BasePopup : VisualElement
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(BasePopup), null,
            propertyChanged: (bindable, oldValue, newValue) => ((BasePopup)bindable).OnContentChanged((View)oldValue, (View)newValue));
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(BasePopup), Color.White);
        public static readonly BindableProperty SizeProperty = BindableProperty.Create(nameof(Size), typeof(Size), typeof(BasePopup), default(Size));
        public static readonly BindableProperty IsLightDismissEnabledProperty = BindableProperty.Create(nameof(IsLightDismissEnabled), typeof(bool), typeof(BasePopup), true);

        protected BasePopup()
        {
        }

        public View Content
        {
            get { return (View)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        // The colour of the dialog behind the content.
        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        // The size of the dialog; empty lets the content measure itself.
        public Size Size
        {
            get { return (Size)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }

        // Whether a tap outside the dialog (or the back key) closes it.
        public bool IsLightDismissEnabled
        {
            get { return (bool)GetValue(IsLightDismissEnabledProperty); }
            set { SetValue(IsLightDismissEnabledProperty, value); }
        }

        // True while the popup is on screen (between ShowPopup and its dismissal).
        public bool IsShown => ShownPopups.Contains(this);

        public event EventHandler<PopupDismissedEventArgs> Dismissed;

        // The user taps outside the dialog: closes it with the light-dismiss result when IsLightDismissEnabled; false (nothing happens) otherwise.
        public bool LightDismiss()
        {
            if (!IsLightDismissEnabled)
                return false;
            OnLightDismissed();
            return true;
        }

        protected abstract void OnLightDismissed();

        protected void OnDismissed(object result, bool isLightDismissed = false)
        {
            ShownPopups.Close(this);
            Dismissed?.Invoke(this, new PopupDismissedEventArgs(result, isLightDismissed));
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (Content != null)
                SetInheritedBindingContext(Content, BindingContext);
        }

        // Places the content as the dialog does: Size (or the content's own size) centred on the screen.
        internal void LayoutOnScreen()
        {
            Rectangle screen = Application.Current?.MainPage?.Bounds ?? default(Rectangle);
            if (screen.Width <= 0 || screen.Height <= 0)
                return;
            Size size = Size;
            if (size.Width <= 0 || size.Height <= 0)
            {
                Size request = Content?.Measure(screen.Width, screen.Height, MeasureFlags.IncludeMargins).Request ?? new Size(0, 0);
                size = new Size(size.Width > 0 ? size.Width : Math.Min(request.Width, screen.Width), size.Height > 0 ? size.Height : Math.Min(request.Height, screen.Height));
            }
            var bounds = new Rectangle(screen.X + (screen.Width - size.Width) / 2, screen.Y + (screen.Height - size.Height) / 2, size.Width, size.Height);
            Layout(bounds);
            Content?.Layout(new Rectangle(0, 0, size.Width, size.Height));
        }

        void OnContentChanged(View oldValue, View newValue)
        {
            if (oldValue != null)
                oldValue.Parent = null;
            if (newValue != null)
                newValue.Parent = this;
            if (IsShown)
                LayoutOnScreen();
        }
    }

    public abstract class Popup<T> : BasePopup
    {
        TaskCompletionSource<T> m_Result = new TaskCompletionSource<T>();

        // Completes with the value given to Dismiss (or the light-dismiss result).
        public Task<T> Result => m_Result.Task;

        public void Dismiss(T result)
        {
            OnDismissed(result);
            m_Result.TrySetResult(result);
        }

        protected virtual T GetLightDismissResult() => default(T);

        protected override void OnLightDismissed()
        {
            T result = GetLightDismissResult();
            OnDismissed(result, true);
            m_Result.TrySetResult(result);
        }
    }

    public class Popup : Popup<object>
    {
    }

    // The XCT popups on screen, oldest first: each shows its Content (laid out at its Size, centred on the screen) above the page.
    public static class ShownPopups
    {
        static readonly object s_lock = new object();
        static readonly List<BasePopup> s_open = new List<BasePopup>();

        public static IReadOnlyList<BasePopup> Open
        {
            get
            {
                lock (s_lock)
                    return s_open.ToList();
            }
        }

        // The popup in front (the last shown), or null.
        public static BasePopup Top
        {
            get
            {
                lock (s_lock)
                    return s_open.LastOrDefault();
            }
        }

        public static event Action<BasePopup> Opened;
        public static event Action<BasePopup> Closed;

        // Android's back key while a popup is shown: its dialog takes the key and closes when light dismiss is enabled. False when no popup is shown (the key goes to the activity).
        public static bool SendBackPressed()
        {
            BasePopup top = Top;
            if (top == null)
                return false;
            top.LightDismiss();
            return true;
        }

        internal static bool Contains(BasePopup popup)
        {
            lock (s_lock)
                return s_open.Contains(popup);
        }

        internal static void Show(BasePopup popup)
        {
            lock (s_lock)
            {
                if (s_open.Contains(popup))
                    return;
                s_open.Add(popup);
            }
            popup.LayoutOnScreen();
            Opened?.Invoke(popup);
        }

        internal static void Close(BasePopup popup)
        {
            lock (s_lock)
            {
                if (!s_open.Remove(popup))
                    return;
            }
            Closed?.Invoke(popup);
        }
    }
}
