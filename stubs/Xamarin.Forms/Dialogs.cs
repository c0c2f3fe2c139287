// Stands in for the dialogs the Android platform shows for Page.DisplayAlert, DisplayActionSheet and DisplayPromptAsync: each is kept for a run to read and answered with its cancel button unless the run answers otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms.Internals
{
    public enum DialogKind
    {
        Alert,
        ActionSheet,
        Prompt,
    }

    public sealed class Dialog
    {
        readonly TaskCompletionSource<string> m_Result = new TaskCompletionSource<string>();

        internal Dialog(DialogKind kind, Page page, string title, string message, string accept, string cancel, string destruction, IEnumerable<string> buttons)
        {
            Kind = kind;
            Page = page;
            Title = title;
            Message = message;
            Accept = accept;
            Cancel = cancel;
            Destruction = destruction;
            var all = new List<string>();
            if (kind == DialogKind.ActionSheet)
            {
                if (destruction != null)
                    all.Add(destruction);
                if (buttons != null)
                    all.AddRange(buttons.Where(b => b != null));
                if (cancel != null)
                    all.Add(cancel);
            }
            else
            {
                if (accept != null)
                    all.Add(accept);
                if (cancel != null)
                    all.Add(cancel);
            }
            Buttons = all;
            ShownAt = DateTime.Now;
        }

        public DialogKind Kind { get; }
        public Page Page { get; }
        public string Title { get; }
        public string Message { get; }
        public string Accept { get; }
        public string Cancel { get; }
        public string Destruction { get; }

        // Every button, in the order shown (action sheet: destruction, the choices, cancel; alert and prompt: accept, cancel).
        public IReadOnlyList<string> Buttons { get; }

        public string Placeholder { get; internal set; }
        public string InitialValue { get; internal set; }
        public int MaxLength { get; internal set; } = -1;
        public Keyboard Keyboard { get; internal set; }
        public DateTime ShownAt { get; }

        public bool IsAnswered { get; private set; }

        // The button pressed (null if none, e.g. an action sheet without cancel dismissed).
        public string AnswerButton { get; private set; }

        // For a prompt answered with its accept button: the text entered.
        public string AnswerText { get; private set; }

        internal Task<string> Result => m_Result.Task;

        // Presses a button of the dialog (for a prompt, text is what was typed; the initial value if null). False if already answered or no such button.
        public bool Answer(string button, string text = null)
        {
            lock (this)
            {
                if (IsAnswered)
                    return false;
                if (button != null && !Buttons.Contains(button))
                    return false;
                IsAnswered = true;
                AnswerButton = button;
                if (Kind == DialogKind.Prompt && button != null && button == Accept)
                    AnswerText = text ?? InitialValue ?? string.Empty;
            }
            Dialogs.OnAnswered(this);
            switch (Kind)
            {
                case DialogKind.Alert:
                    m_Result.SetResult(button);
                    break;
                case DialogKind.ActionSheet:
                    m_Result.SetResult(button);
                    break;
                default:
                    m_Result.SetResult(AnswerText);
                    break;
            }
            return true;
        }

        // Presses the cancel button (or dismisses a dialog that has none).
        public bool AnswerCancel() => Answer(Cancel);

        public override string ToString()
        {
            string buttons = string.Join(" | ", Buttons.Select(b => "[" + b + "]"));
            return $"{Kind}: {Title} — {Message} {buttons}".Trim();
        }
    }

    // The dialogs shown so far. By default (AutoAnswer) each is answered on the next turn of the main loop with the
    // next answer the run queued (QueueAnswer), else with what Responder returns, else with its cancel button.
    // With AutoAnswer off, dialogs stay open (Pending) until the run calls Answer.
    public static class Dialogs
    {
        static readonly object s_lock = new object();
        static readonly List<Dialog> s_shown = new List<Dialog>();
        static readonly Queue<string> s_answers = new Queue<string>();

        public static bool AutoAnswer { get; set; } = true;

        // Chooses the button for a dialog; null lets the queued answer or the cancel button apply.
        public static Func<Dialog, string> Responder { get; set; }

        public static event Action<Dialog> Opened;
        public static event Action<Dialog> Answered;

        public static IReadOnlyList<Dialog> Shown
        {
            get
            {
                lock (s_lock)
                    return s_shown.ToList();
            }
        }

        public static Dialog Last
        {
            get
            {
                lock (s_lock)
                    return s_shown.LastOrDefault();
            }
        }

        // The dialogs still open, oldest first.
        public static IReadOnlyList<Dialog> Pending
        {
            get
            {
                lock (s_lock)
                    return s_shown.Where(d => !d.IsAnswered).ToList();
            }
        }

        // The button (or, for a prompt, "button|text") the next dialog will be answered with.
        public static void QueueAnswer(string button)
        {
            lock (s_lock)
                s_answers.Enqueue(button);
        }

        // Answers the oldest open dialog; false if none is open or it has no such button.
        public static bool Answer(string button, string text = null)
        {
            Dialog dialog = Pending.FirstOrDefault();
            return dialog != null && dialog.Answer(button, text);
        }

        public static void Clear()
        {
            lock (s_lock)
            {
                s_shown.Clear();
                s_answers.Clear();
            }
        }

        internal static void OnAnswered(Dialog dialog) => Answered?.Invoke(dialog);

        internal static Task<bool> ShowAlert(Page page, string title, string message, string accept, string cancel)
        {
            var dialog = new Dialog(DialogKind.Alert, page, title, message, accept, cancel, null, null);
            Show(dialog);
            return dialog.Result.ContinueWith(t => accept != null && t.Result == accept, TaskContinuationOptions.ExecuteSynchronously);
        }

        internal static Task<string> ShowActionSheet(Page page, string title, string cancel, string destruction, string[] buttons)
        {
            var dialog = new Dialog(DialogKind.ActionSheet, page, title, null, null, cancel, destruction, buttons);
            Show(dialog);
            return dialog.Result;
        }

        internal static Task<string> ShowPrompt(Page page, string title, string message, string accept, string cancel, string placeholder, int maxLength, Keyboard keyboard, string initialValue)
        {
            var dialog = new Dialog(DialogKind.Prompt, page, title, message, accept, cancel, null, null)
            {
                Placeholder = placeholder,
                MaxLength = maxLength,
                Keyboard = keyboard,
                InitialValue = initialValue,
            };
            Show(dialog);
            return dialog.Result;
        }

        static void Show(Dialog dialog)
        {
            lock (s_lock)
                s_shown.Add(dialog);
            Opened?.Invoke(dialog);
            if (!AutoAnswer)
                return;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (dialog.IsAnswered)
                    return;
                string queued = null;
                bool hasQueued = false;
                lock (s_lock)
                {
                    if (s_answers.Count > 0)
                    {
                        queued = s_answers.Dequeue();
                        hasQueued = true;
                    }
                }
                if (hasQueued)
                {
                    string text = null;
                    if (dialog.Kind == DialogKind.Prompt && queued != null && queued.Contains("|"))
                    {
                        text = queued.Substring(queued.IndexOf('|') + 1);
                        queued = queued.Substring(0, queued.IndexOf('|'));
                    }
                    if (dialog.Answer(queued, text))
                        return;
                }
                string chosen = Responder?.Invoke(dialog);
                if (chosen != null && dialog.Answer(chosen))
                    return;
                dialog.AnswerCancel();
            });
        }
    }
}
