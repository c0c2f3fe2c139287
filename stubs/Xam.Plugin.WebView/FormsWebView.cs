// Stands in for Xam.Plugin.WebView's FormsWebView: it keeps the page it is given, the scripts it is asked to run and the callbacks and intercepts the app registers; nothing is run. A page given as Source reports itself loaded, as the Android view does; a run raises the other navigation events and calls its callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xam.Plugin.WebView.Abstractions.Delegates;
using Xam.Plugin.WebView.Abstractions.Enumerations;
using Xamarin.Forms;

namespace Xam.Plugin.WebView.Abstractions.Enumerations
{
    public enum WebViewContentType
    {
        Internet,
        LocalFile,
        StringData,
    }
}

namespace Xam.Plugin.WebView.Abstractions.Delegates
{
    // A navigation about to start: a handler sets Cancel to stop it.
    public class DecisionHandlerDelegate
    {
        public string Uri { get; set; }

        public bool Cancel { get; set; }

        public bool OffloadOntoDevice { get; set; }
    }
}

namespace Xam.Plugin.WebView.Abstractions
{
    public class FormsWebView : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(string), typeof(FormsWebView), null,
            propertyChanged: (bindable, oldValue, newValue) => Device.BeginInvokeOnMainThread(() => ((FormsWebView)bindable).LoadSource()));
        public static readonly BindableProperty ContentTypeProperty = BindableProperty.Create(nameof(ContentType), typeof(WebViewContentType), typeof(FormsWebView), WebViewContentType.Internet);
        public static readonly BindableProperty BaseUrlProperty = BindableProperty.Create(nameof(BaseUrl), typeof(string), typeof(FormsWebView), null);
        public static readonly BindableProperty NavigatingProperty = BindableProperty.Create(nameof(Navigating), typeof(bool), typeof(FormsWebView), false);

        readonly object m_Lock = new object();
        readonly Dictionary<string, Action<string>> m_LocalCallbacks = new Dictionary<string, Action<string>>();
        readonly List<KeyValuePair<Uri, Func<Uri, byte[]>>> m_Intercepts = new List<KeyValuePair<Uri, Func<Uri, byte[]>>>();
        readonly List<string> m_Scripts = new List<string>();
        int m_RefreshCount;

        public FormsWebView()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;
        }

        // The page: a URL (Internet), a file name (LocalFile) or HTML (StringData).
        public string Source
        {
            get { return (string)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public WebViewContentType ContentType
        {
            get { return (WebViewContentType)GetValue(ContentTypeProperty); }
            set { SetValue(ContentTypeProperty, value); }
        }

        public string BaseUrl
        {
            get { return (string)GetValue(BaseUrlProperty); }
            set { SetValue(BaseUrlProperty, value); }
        }

        // True between a navigation's start and its completion or error.
        public bool Navigating
        {
            get { return (bool)GetValue(NavigatingProperty); }
            private set { SetValue(NavigatingProperty, value); }
        }

        public event EventHandler<DecisionHandlerDelegate> OnNavigationStarted;
        public event EventHandler<string> OnNavigationCompleted;
        public event EventHandler<int> OnNavigationError;
        public event EventHandler OnContentLoaded;

        // Every script any web view is asked to run, as it is asked (the host shows them).
        public static event Action<FormsWebView, string> ScriptInjected;

        // Every script given to InjectJavascriptAsync, in order.
        public IReadOnlyList<string> InjectedScripts
        {
            get
            {
                lock (m_Lock)
                    return m_Scripts.ToList();
            }
        }

        // What a script returns; a run may set it (null: every script returns "").
        public Func<string, string> ScriptResponder { get; set; }

        // The names of the local callbacks the page can call.
        public IReadOnlyList<string> LocalCallbackNames
        {
            get
            {
                lock (m_Lock)
                    return m_LocalCallbacks.Keys.ToList();
            }
        }

        // The URLs whose requests the app answers itself.
        public IReadOnlyList<Uri> LocalIntercepts
        {
            get
            {
                lock (m_Lock)
                    return m_Intercepts.Select(i => i.Key).ToList();
            }
        }

        // How many times the page was asked to reload.
        public int RefreshCount
        {
            get
            {
                lock (m_Lock)
                    return m_RefreshCount;
            }
        }

        // Keeps the script (see InjectedScripts); it returns what ScriptResponder says, else "".
        public Task<string> InjectJavascriptAsync(string js)
        {
            lock (m_Lock)
                m_Scripts.Add(js);
            ScriptInjected?.Invoke(this, js);
            return Task.FromResult(ScriptResponder?.Invoke(js) ?? string.Empty);
        }

        public void AddLocalCallback(string functionName, Action<string> action)
        {
            if (string.IsNullOrWhiteSpace(functionName))
                return;
            lock (m_Lock)
                m_LocalCallbacks[functionName] = action;
        }

        public void RemoveAllLocalCallbacks()
        {
            lock (m_Lock)
                m_LocalCallbacks.Clear();
        }

        // The app answers the page's requests to this URL (scheme, host and path; any query) with the bytes the handler returns.
        public void AddLocalIntercept(Uri uri, Func<Uri, byte[]> handler)
        {
            if (uri == null || handler == null)
                return;
            lock (m_Lock)
            {
                m_Intercepts.RemoveAll(i => i.Key == uri);
                m_Intercepts.Add(new KeyValuePair<Uri, Func<Uri, byte[]>>(uri, handler));
            }
        }

        public void Refresh()
        {
            lock (m_Lock)
                m_RefreshCount++;
        }

        // For a run: the page calls the local callback with that data; false when none has that name.
        public bool InvokeLocalCallback(string functionName, string data)
        {
            Action<string> action;
            lock (m_Lock)
                m_LocalCallbacks.TryGetValue(functionName, out action);
            if (action == null)
                return false;
            action(data);
            return true;
        }

        // For a run: the page requests this URL; the bytes of the intercept whose scheme and host match and whose path starts the request's path (the longest), or null when none does.
        public byte[] InterceptRequest(Uri request)
        {
            Func<Uri, byte[]> handler = null;
            lock (m_Lock)
            {
                int best = -1;
                foreach (KeyValuePair<Uri, Func<Uri, byte[]>> intercept in m_Intercepts)
                {
                    Uri uri = intercept.Key;
                    if (!string.Equals(uri.Scheme, request.Scheme, StringComparison.OrdinalIgnoreCase) || !string.Equals(uri.Host, request.Host, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (uri.AbsolutePath.Length > best && request.AbsolutePath.StartsWith(uri.AbsolutePath, StringComparison.OrdinalIgnoreCase))
                    {
                        best = uri.AbsolutePath.Length;
                        handler = intercept.Value;
                    }
                }
            }
            return handler?.Invoke(request);
        }

        // For a run: a navigation to the URL starts; OnNavigationStarted's handlers may cancel it (true when they did not).
        public bool SendNavigationStarted(string url)
        {
            var decision = new DecisionHandlerDelegate { Uri = url };
            Navigating = true;
            OnNavigationStarted?.Invoke(this, decision);
            if (decision.Cancel)
                Navigating = false;
            return !decision.Cancel;
        }

        // For a run: the navigation to the URL completed.
        public void SendNavigationCompleted(string url)
        {
            Navigating = false;
            OnNavigationCompleted?.Invoke(this, url);
        }

        // For a run: the page's content has loaded.
        public void SendContentLoaded() => OnContentLoaded?.Invoke(this, EventArgs.Empty);

        // For a run: the navigation failed with that HTTP status (or error) code.
        public void SendNavigationError(int errorCode)
        {
            Navigating = false;
            OnNavigationError?.Invoke(this, errorCode);
        }

        // For a run: the page at url loads as the Android view would report it: started (unless cancelled), completed, content loaded. False when a handler cancelled it.
        public bool SendPageLoaded(string url = null)
        {
            url = url ?? Source;
            if (!SendNavigationStarted(url))
                return false;
            SendNavigationCompleted(url);
            SendContentLoaded();
            return true;
        }

        // The page given as Source has loaded (a local file from the app's assets, as Android names it).
        void LoadSource()
        {
            if (Source != null)
                SendPageLoaded(ContentType == WebViewContentType.LocalFile ? "file:///android_asset/" + Source : Source);
        }

        public override string ToString() => "WebView: " + Source;
    }
}

namespace Xam.Plugin.WebView.Droid
{
    // The Android renderer's setup, with nothing to set up here.
    public static class FormsWebViewRenderer
    {
        public static bool IsInitialized { get; private set; }

        public static void Initialize()
        {
            IsInitialized = true;
        }
    }
}
