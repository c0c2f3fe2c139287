// Stand-in for the Android host: creates the launcher activity as Android would, runs its lifecycle and main thread, prints the screen the user would see whenever it changes, and delivers the user's touches and keys read from its input, one a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace AndroidHost
{
    public static class Program
    {
        // usage: AndroidHost <device folder>
        // input, one a line: tap <x:Name or shown text> | type <x:Name or placeholder> <text> | pick <x:Name> <item> | back | answer <button> | screen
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
                activity.PerformPause();
                activity.PerformStop();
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

        // The page on screen (or the top popup above it) and the dialog shown, as text.
        static string Render()
        {
            var text = new StringBuilder();
            // the pages on screen, from the top one down through the navigation and tabbed pages to the current one
            var chain = new List<string>();
            for (Page shownPage = Screen.TopPage; shownPage != null; shownPage = (shownPage as IPageContainer<Page>)?.CurrentPage)
                chain.Add(Describe(shownPage));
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
            return text.ToString();
        }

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

        // What an element shows: its text, its placeholder when empty, its choice or state.
        static string Shown(Element element)
        {
            switch (element)
            {
                case Entry entry:
                    return string.IsNullOrEmpty(entry.Text) ? "[" + entry.Placeholder + "]" : "\"" + (entry.IsPassword ? new string('*', entry.Text.Length) : entry.Text) + "\"";
                case Picker picker:
                    return "(" + (picker.SelectedItem == null ? picker.Title : picker.ItemsSource == null ? picker.Items.ElementAtOrDefault(picker.SelectedIndex) : picker.SelectedItem.ToString()) + ")";
                case Switch toggle:
                    return toggle.IsToggled ? "(on)" : "(off)";
                case ActivityIndicator indicator:
                    return indicator.IsRunning ? "(busy)" : null;
            }
            PropertyInfo textProperty = element.GetType().GetProperty("Text", typeof(string));
            string value = textProperty?.GetValue(element) as string;
            return string.IsNullOrEmpty(value) ? null : "\"" + value.Replace("\n", "\\n") + "\"";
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
                case "back":
                    if (!Xamarin.CommunityToolkit.UI.Views.ShownPopups.SendBackPressed() && !ZXing.Mobile.BarcodeCamera.SendBackPressed())
                        activity.OnBackPressed();
                    return true;
                case "answer":
                    return Dialogs.Answer(rest);
                case "tap":
                    return Find(rest) is Element target && Tap(target);
                case "type":
                    foreach (Element element in Visible())
                    {
                        string name = Matches(element, rest);
                        if (name != null && element is InputView input)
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
                    foreach (Element element in Visible())
                    {
                        string name = Matches(element, rest);
                        if (name != null && element is Picker picker)
                        {
                            string item = rest.Substring(name.Length).TrimStart();
                            IList<string> items = picker.ItemsSource == null ? picker.Items : picker.ItemsSource.Cast<object>().Select(o => o?.ToString()).ToList();
                            int index = items.IndexOf(item);
                            if (index < 0)
                                return false;
                            picker.SelectedIndex = index;
                            return true;
                        }
                    }
                    return false;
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

        // The x:Name or the shown text (or placeholder) the words start with, if this element has it.
        static string Matches(Element element, string words)
        {
            var names = new List<string> { element.StyleId };
            string shown = Shown(element);
            if (shown != null)
                names.Add(shown.Trim('"', '[', ']', '(', ')'));
            if (element is Entry entry)
                names.Add(entry.Placeholder);
            return names.Where(n => !string.IsNullOrEmpty(n) && (words == n || words.StartsWith(n + " "))).OrderByDescending(n => n.Length).FirstOrDefault();
        }

        static Element Find(string words) => Visible().FirstOrDefault(e => Matches(e, words) == words);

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
                    case Button button:
                        button.SendClicked();
                        return true;
                    case ImageButton imageButton:
                        imageButton.SendClicked();
                        return true;
                    case Switch toggle:
                        toggle.IsToggled = !toggle.IsToggled;
                        return true;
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
