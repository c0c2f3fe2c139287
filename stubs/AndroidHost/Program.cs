// Stand-in for the Android host: creates the launcher activity as Android would, runs its lifecycle and main thread, prints the screen the user would see whenever it changes, and delivers the user's touches and keys read from its input, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Android.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidHost
{
    public static class Program
    {
        // usage: AndroidHost <device folder>
        // input, one a line (README's Start tells each): tap <target> | type <target> <text> | pick <target> <value> | pick <value> (an open list) | back | answer <button> | screen
        //   | web <message> | scan <image file> | nfc <text> | home | resume
        // a target: an x:Name, a shown text or placeholder, an image's file name, a colour box's colour, a tab's title, or the caption (or type) of a control with no name of its own
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: AndroidHost <device folder>");
                return 2;
            }
            DeviceStandIn.Folder = args[0];
            Dialogs.AutoAnswer = false;
            MainThreadDispatcher.Attach();

            Android.App.Activity activity = CreateLauncherActivity();
            var scripts = new System.Collections.Concurrent.ConcurrentQueue<string>();
            Xam.Plugin.WebView.Abstractions.FormsWebView.ScriptInjected += (view, js) => scripts.Enqueue(js);
            var input = new Queue<string>();
            bool inputClosed = false;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    lock (input)
                        input.Enqueue(line);
                    MainThreadDispatcher.Post(() => { });
                }
                lock (input)
                    inputClosed = true;
                MainThreadDispatcher.Post(() => { });
            }) { IsBackground = true };

            string shown = null;
            int shared = 0, opened = 0, started = 0;
            try
            {
                activity.PerformCreate(null);
                activity.PerformStart();
                activity.PerformResume();
                reader.Start();
                DateTime closedAt = DateTime.MaxValue;
                while (true)
                {
                    MainThreadDispatcher.RunPending();
                    while (scripts.TryDequeue(out string js))
                        Console.Out.WriteLine("js: " + Clip(js.Replace("\r", "").Replace("\n", " "), 120));
                    // the share sheet, the browser and the activities the app opens: what it hands them
                    IReadOnlyList<Xamarin.Essentials.ShareFileRequest> requests = Xamarin.Essentials.Share.Requests;
                    foreach (Xamarin.Essentials.ShareFileRequest request in requests.Skip(shared))
                        Console.Out.WriteLine("share: \"" + request.Title + "\" " + request.File.FullPath);
                    shared = requests.Count;
                    IReadOnlyList<Uri> addresses = Xamarin.Essentials.Browser.Opened;
                    foreach (Uri address in addresses.Skip(opened))
                        Console.Out.WriteLine("browser: " + address);
                    opened = addresses.Count;
                    // (a service's intent names its class, not an action)
                    lock (Android.Content.Context.Started)
                    {
                        foreach (Android.Content.Intent intent in Android.Content.Context.Started.Skip(started).Where(i => i.Action != null))
                            Console.Out.WriteLine("intent: " + intent.Action + (intent.Data == null ? "" : " " + intent.Data));
                        started = Android.Content.Context.Started.Count;
                    }
                    string screen = Render();
                    if (screen != shown)
                    {
                        Console.Out.Write(screen);
                        Console.Out.Flush();
                        shown = screen;
                    }
                    string command = null;
                    lock (input)
                    {
                        if (input.Count > 0)
                            command = input.Dequeue();
                        else if (inputClosed && closedAt == DateTime.MaxValue)
                            closedAt = DateTime.UtcNow;
                    }
                    if (command != null)
                    {
                        Console.Out.WriteLine("> " + command);
                        if (!Deliver(activity, command.Trim()))
                            Console.Out.WriteLine("! nothing on screen matches: " + command);
                        if (command.Trim() == "screen")
                            shown = null;
                        continue;
                    }
                    // once the input is closed, the app gets a moment to finish what the last touch started
                    if (DateTime.UtcNow - closedAt > TimeSpan.FromSeconds(2) || activity.IsFinishing)
                        break;
                    MainThreadDispatcher.WaitForWork(TimeSpan.FromMilliseconds(100));
                }
                if (!s_InBackground)
                {
                    activity.PerformPause();
                    activity.PerformStop();
                }
                activity.PerformDestroy();
                MainThreadDispatcher.RunPending();
                return 0;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("!! the app crashed: " + e);
                return 1;
            }
        }

        static bool s_InBackground;

        static string Clip(string text, int length) => text.Length <= length ? text : text.Substring(0, length) + "…";

        // The activity whose [Activity] attribute says MainLauncher, in the app's assemblies.
        static Android.App.Activity CreateLauncherActivity()
        {
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(file)));
                }
                catch (Exception)
                {
                    continue;
                }
                Type launcher = SafeTypes(assembly).FirstOrDefault(t => typeof(Android.App.Activity).IsAssignableFrom(t) && t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
                if (launcher != null)
                    return (Android.App.Activity)Activator.CreateInstance(launcher);
            }
            throw new InvalidOperationException("no MainLauncher activity in " + AppContext.BaseDirectory);
        }

        static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        // ---- what the user sees ----

        // The page on screen (or the top popup above it), the dialog, list or camera shown, as text.
        static string Render()
        {
            if (s_InBackground)
                return "== (the app is in the background)" + Environment.NewLine;
            var text = new StringBuilder();
            // the pages on screen, from the top one down through the navigation and tabbed pages (with their tabs) to the current one
            var chain = new List<string>();
            for (Page shownPage = Screen.TopPage; shownPage != null; shownPage = (shownPage as IPageContainer<Page>)?.CurrentPage)
                chain.Add(Describe(shownPage) + (shownPage is TabbedPage tabbed ? " [" + string.Join(" | ", tabbed.Children.Select(t => t.Title)) + "]" : ""));
            Page page = Screen.CurrentPage;
            text.AppendLine("== " + (chain.Count == 0 ? "(no page)" : string.Join(" > ", chain)));
            if (page != null)
                RenderChildren(page, text, 1);
            foreach (Element popup in Popups())
            {
                text.AppendLine("-- popup " + Describe(popup));
                RenderChildren(popup, text, 1);
            }
            foreach (Dialog dialog in Dialogs.Pending)
                text.AppendLine("-- dialog " + dialog.Kind + ": \"" + dialog.Title + "\" \"" + dialog.Message + "\" [" + string.Join("] [", dialog.Buttons.Where(b => b != null)) + "]");
            if (OpenList() is View open)
                text.AppendLine("-- open " + Describe(open) + (open is Picker picker ? " [" + string.Join("] [", picker.Items) + "]" : ""));
            if (ZXing.Mobile.BarcodeCamera.Current != null)
                text.AppendLine("-- camera: " + ZXing.Mobile.BarcodeCamera.Current);
            return text.ToString();
        }

        // A picker whose dialog is open (the app or a tap focused it).
        static View OpenList() => VisualElement.FocusedElement is View view && (view is Picker || view is DatePicker || view is TimePicker) ? view : null;

        // The popups shown above the page: Rg's popup pages, then the toolkit's popups (their content).
        static IEnumerable<Element> Popups()
        {
            foreach (Page popup in Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack)
                yield return popup;
            foreach (Xamarin.CommunityToolkit.UI.Views.BasePopup popup in Xamarin.CommunityToolkit.UI.Views.ShownPopups.Open)
            {
                if (popup.Content != null)
                    yield return popup.Content;
            }
        }

        static string Describe(Element element)
        {
            string description = element.GetType().Name;
            if (!string.IsNullOrEmpty(element.StyleId))
                description += " " + element.StyleId;
            if (element is Page page && !string.IsNullOrEmpty(page.Title))
                description += " \"" + page.Title + "\"";
            string shown = Shown(element);
            if (shown != null && !(element is Page))
                description += ": " + shown;
            return description;
        }

        static void RenderChildren(Element parent, StringBuilder text, int depth)
        {
            foreach (Element child in parent.LogicalChildren)
            {
                if (child is VisualElement visual && !visual.IsVisible)
                    continue;
                if (child is Page)
                    continue;
                bool print = !string.IsNullOrEmpty(child.StyleId) || Shown(child) != null;
                if (print)
                    text.Append(' ', depth * 2).AppendLine(Describe(child));
                RenderChildren(child, text, print ? depth + 1 : depth);
            }
        }

        // What an element shows: its text, its placeholder when empty, its choice, value or state, else its image's file name or its colour.
        static string Shown(Element element)
        {
            switch (element)
            {
                case Entry entry:
                    return string.IsNullOrEmpty(entry.Text) ? "[" + entry.Placeholder + "]" : "\"" + (entry.IsPassword ? new string('*', entry.Text.Length) : entry.Text) + "\"";
                case Picker picker:
                    return "(" + (picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : picker.Title) + ")";
                case DatePicker date:
                    return "(" + date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")";
                case TimePicker time:
                    return "(" + time.Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture) + ")";
                case Slider slider:
                    return "(" + slider.Value.ToString(CultureInfo.InvariantCulture) + ")";
                case Stepper stepper:
                    return "(" + stepper.Value.ToString(CultureInfo.InvariantCulture) + ")";
                case Plugin.Segmented.Control.SegmentedControl segments:
                    return "(" + string.Join(" | ", segments.Children.Select((option, index) => (index == segments.SelectedSegment ? "*" : "") + option.Text)) + ")";
                case Switch toggle:
                    return toggle.IsToggled ? "(on)" : "(off)";
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? "(busy)" : null;
                case Label label when !string.IsNullOrEmpty(label.FormattedText?.ToString()):
                    return "\"" + label.FormattedText.ToString().Replace("\n", "\\n") + "\"";
            }
            PropertyInfo textProperty = element.GetType().GetProperty("Text", typeof(string));
            string value = textProperty?.GetValue(element) as string;
            if (!string.IsNullOrEmpty(value))
                return "\"" + value.Replace("\n", "\\n") + "\"";
            string image = ImageFile(element);
            if (image != null)
                return "<" + image + ">";
            // a colour box the user picks: its colour
            return (element is BoxView || element is Frame) && IsControl(element) && ((VisualElement)element).BackgroundColor != Color.Default ? ((VisualElement)element).BackgroundColor.ToHex() : null;
        }

        // The file an image-only element shows (its Source, or an SVG source's file), if it comes from a file; svg for an SVG drawn from its text.
        static string ImageFile(Element element)
        {
            foreach (PropertyInfo property in element.GetType().GetProperties().Where(p => (p.Name == "Source" || p.Name == "SvgSource") && typeof(ImageSource).IsAssignableFrom(p.PropertyType)))
            {
                for (object source = property.GetValue(element); source is ImageSource image; source = image.GetType().GetProperty("ImageSource")?.GetValue(image))
                {
                    // an SVG drawn from its text shows as svg
                    if (image is FileImageSource file)
                        return file.File.TrimStart().StartsWith("<") ? "svg" : file.File;
                    if (image.GetType().GetProperty("SvgString")?.GetValue(image) != null)
                        return "svg";
                }
            }
            return null;
        }

        // ---- what the user does ----

        static bool Deliver(Android.App.Activity activity, string command)
        {
            string verb = command.Split(' ')[0];
            string rest = command.Length > verb.Length ? command.Substring(verb.Length + 1) : "";
            switch (verb)
            {
                case "screen":
                    return true;
                case "home":
                    activity.PerformPause();
                    activity.PerformStop();
                    s_InBackground = true;
                    return true;
                case "resume":
                    s_InBackground = false;
                    activity.PerformRestart();
                    activity.PerformStart();
                    activity.PerformResume();
                    return true;
                case "back":
                    if (OpenList() is View open)
                        open.Unfocus();
                    else if (!Xamarin.CommunityToolkit.UI.Views.ShownPopups.SendBackPressed() && !ZXing.Mobile.BarcodeCamera.SendBackPressed())
                        activity.OnBackPressed();
                    return true;
                case "answer":
                    return Dialogs.Answer(rest);
                case "tap":
                    // "<target> #n": the n-th element on screen that answers to the target, as the user sees several alike
                    Match nth = Regex.Match(rest, @"^(.+) #(\d+)$");
                    if (nth.Success)
                        return Targets(nth.Groups[1].Value).Where(t => t.Name == nth.Groups[1].Value).Select(t => t.Element).Distinct().ElementAtOrDefault(int.Parse(nth.Groups[2].Value) - 1) is Element alike && Tap(alike);
                    // a control by its own name, else a tab, else a control by its caption, else a text (the touch goes to what holds it)
                    List<Element> named = Named(rest).Where(t => t.Name == rest).Select(t => t.Element).ToList();
                    return named.Where(IsControl).Any(Tap) || SelectTab(rest) || Captioned(rest).Any(t => t.Name == rest && Tap(t.Element)) || named.Where(e => !IsControl(e)).Any(Tap);
                case "type":
                    foreach ((Element element, string name) in Targets(rest))
                    {
                        if (element is InputView input)
                        {
                            input.Focus();
                            input.Text = rest.Substring(name.Length).TrimStart();
                            input.Unfocus();
                            (input as Entry)?.SendCompleted();
                            return true;
                        }
                    }
                    return false;
                case "pick":
                    return (OpenList() is View list && Choose(list, rest)) || Targets(rest).Any(t => t.Element is View view && Choose(view, rest.Substring(t.Name.Length).TrimStart()));
                case "web":
                    var webView = Visible().OfType<Xam.Plugin.WebView.Abstractions.FormsWebView>().FirstOrDefault();
                    string callback = webView?.LocalCallbackNames.FirstOrDefault();
                    if (callback == null)
                        return false;
                    // the page calls the app from the web view's own thread, not the main one
                    System.Threading.Tasks.Task.Run(() => webView.InvokeLocalCallback(callback, rest));
                    return true;
                case "scan":
                    if (ZXing.Mobile.BarcodeCamera.Current == null || !File.Exists(rest))
                        return false;
                    Console.Out.WriteLine("camera: " + (ZXing.Mobile.BarcodeCamera.ShowImageFile(rest)?.Text is string code ? "read \"" + code + "\"" : "no code in the image"));
                    return true;
                case "nfc":
                    // a tag comes near the phone and goes: a blank one while the app waits to write, else one holding the text
                    Plugin.NFC.NFCImplementation reader = Plugin.NFC.CrossNFC.StandIn;
                    if (!reader.IsListening && !reader.IsWriting)
                        return false;
                    bool writing = reader.IsWriting;
                    var tag = new Plugin.NFC.StandInTag(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(rest)).Take(7).ToArray());
                    if (!writing)
                        tag.Records = new[] { Plugin.NFC.StandInTag.TextRecord(rest) };
                    reader.PresentTag(tag);
                    reader.RemoveTag();
                    if (writing)
                        Console.Out.WriteLine("nfc: the tag holds [" + string.Join("] [", tag.Records.Select(r => r.Message)) + "]");
                    return true;
            }
            return false;
        }

        // The visible elements of the top popup, else of the page on screen.
        static IEnumerable<Element> Visible()
        {
            Element top = Popups().LastOrDefault() ?? Screen.CurrentPage;
            return top == null ? Enumerable.Empty<Element>() : VisibleUnder(top);
        }

        static IEnumerable<Element> VisibleUnder(Element parent)
        {
            foreach (Element child in parent.LogicalChildren)
            {
                if ((child is VisualElement visual && !visual.IsVisible) || child is Page)
                    continue;
                yield return child;
                foreach (Element below in VisibleUnder(child))
                    yield return below;
            }
        }

        // The elements on screen that the words start with a name of, with that name: by their own names, then by their captions.
        static IEnumerable<(Element Element, string Name)> Targets(string words) => Named(words).Concat(Captioned(words));

        // By their own names: controls first, the longest name first.
        static IEnumerable<(Element Element, string Name)> Named(string words) => Visible().Select(e => (Element: e, Name: Matching(OwnNames(e), words))).Where(t => t.Name != null)
            .OrderBy(t => IsControl(t.Element) ? 0 : 1).ThenByDescending(t => t.Name.Length);

        // The controls with no x:Name, by their caption, else by their type as the screen shows it.
        static IEnumerable<(Element Element, string Name)> Captioned(string words) => Visible().Where(e => IsControl(e) && string.IsNullOrEmpty(e.StyleId))
            .Select(e => (Element: e, Name: Matching(new[] { Caption(e), e.GetType().Name }, words))).Where(t => t.Name != null);

        // The longest of the names that the words are, or start with followed by a space.
        static string Matching(IEnumerable<string> names, string words) => names.Where(n => !string.IsNullOrEmpty(n) && (words == n || words.StartsWith(n + " "))).OrderByDescending(n => n.Length).FirstOrDefault();

        // An element's own names: its x:Name, what it shows (text, choice, image file) and its placeholder.
        static IEnumerable<string> OwnNames(Element element)
        {
            yield return element.StyleId;
            string shown = Shown(element);
            if (shown != null)
                yield return shown.Trim('"', '[', ']', '(', ')', '<', '>');
            if (element is Entry entry)
                yield return entry.Placeholder;
        }

        // What a finger acts on: buttons, inputs, pickers, sliders, switches, segments, views with a tap gesture or a renderer of the app's.
        static bool IsControl(Element element) => element is Button || element is ImageButton || element is InputView || element is Picker || element is DatePicker || element is TimePicker
            || element is Slider || element is Stepper || element is Switch || element is CheckBox || element is Plugin.Segmented.Control.SegmentedControl
            || (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            || (element is VisualElement visual && Xamarin.Forms.Platform.Android.Platform.GetRenderer(visual) != null);

        // A control's caption: the first label beside it in the nearest layout around it that holds one (in a grid, one in its column, else its row, first).
        static string Caption(Element control)
        {
            for (Element child = control, layout = control.Parent; layout != null && !(layout is Page); child = layout, layout = layout.Parent)
            {
                var labels = layout.LogicalChildren.Where(c => c != child).SelectMany(c => Labels(c).Select(label => (Label: label, Under: c))).ToList();
                if (labels.Count == 0)
                    continue;
                if (layout is Grid)
                    labels = labels.OrderBy(l => Grid.GetColumn(l.Under) == Grid.GetColumn(child) ? 0 : Grid.GetRow(l.Under) == Grid.GetRow(child) ? 1 : 2).ToList();
                return labels[0].Label.Text;
            }
            return null;
        }

        // The visible labels with text under an element, not inside another control.
        static IEnumerable<Label> Labels(Element element)
        {
            if ((element is VisualElement visual && !visual.IsVisible) || element is Page || IsControl(element))
                return Enumerable.Empty<Label>();
            if (element is Label label && !string.IsNullOrEmpty(label.Text))
                return new[] { label };
            return element.LogicalChildren.SelectMany(Labels);
        }

        // The tab of a tabbed page on screen with that title becomes the current page, as a touch on the tab bar does.
        static bool SelectTab(string title)
        {
            for (Page page = Screen.TopPage; page != null; page = (page as IPageContainer<Page>)?.CurrentPage)
            {
                if (page is TabbedPage tabbed && tabbed.Children.FirstOrDefault(t => t.Title == title) is Page tab)
                {
                    tabbed.CurrentPage = tab;
                    return true;
                }
            }
            return false;
        }

        // A value chosen in a control as its dialog or a finger gives it: an item of a picker, a date, a time, a slider's or stepper's value, a segment.
        static bool Choose(View control, string value)
        {
            switch (control)
            {
                case Picker picker when picker.Items.IndexOf(value) is int index && index >= 0:
                    return InDialog(picker, () => picker.SelectedIndex = index);
                case DatePicker date when DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day):
                    return InDialog(date, () => date.Date = day);
                case TimePicker time when TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out TimeSpan at):
                    return InDialog(time, () => time.Time = at);
                case Slider slider when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double position):
                    slider.SendDragStarted();
                    slider.Value = position;
                    slider.SendDragCompleted();
                    return true;
                case Stepper stepper when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double step):
                    stepper.Value = step;
                    return true;
                case Plugin.Segmented.Control.SegmentedControl segments:
                    return segments.SendSegmentTapped(value);
            }
            return false;
        }

        // A picker's dialog opens (the picker takes the focus), the value is chosen in it, and it closes.
        static bool InDialog(VisualElement picker, Action choose)
        {
            picker.Focus();
            choose();
            picker.Unfocus();
            return true;
        }

        // A finger down and up on the element, as Android delivers it: to its renderer's native view when the app renders it itself, else to the control.
        static bool Tap(Element target)
        {
            for (Element element = target; element != null; element = element.Parent)
            {
                if (element is VisualElement visual && Xamarin.Forms.Platform.Android.Platform.GetRenderer(visual)?.View is Android.Views.View native
                    && native.DispatchTouch(Android.Views.MotionEventActions.Down))
                {
                    native.DispatchTouch(Android.Views.MotionEventActions.Up);
                    return true;
                }
                switch (element)
                {
                    // a finger on a button: pressed, released, then the click
                    case Button button:
                        button.SendPressed();
                        button.SendReleased();
                        button.SendClicked();
                        return true;
                    case ImageButton imageButton:
                        imageButton.SendPressed();
                        imageButton.SendReleased();
                        imageButton.SendClicked();
                        return true;
                    case Switch toggle:
                        toggle.IsToggled = !toggle.IsToggled;
                        return true;
                    case CheckBox check:
                        check.IsChecked = !check.IsChecked;
                        return true;
                    // an input takes the focus (the keyboard opens); a picker opens its dialog
                    case InputView _:
                    case Picker _:
                    case DatePicker _:
                    case TimePicker _:
                        return ((VisualElement)element).Focus();
                    case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                        return view.SendTap();
                    case Cell cell when cell.Parent is ListView list:
                        list.TapItem(cell.BindingContext);
                        return true;
                }
            }
            return false;
        }
    }
}
