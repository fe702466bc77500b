using System.Reflection;
using Xunit;

namespace IxlaTec.Tests;

/// <summary>
/// Runs a test's windows on their own STA thread and answers every window that opens (message
/// boxes, dialogs, file dialogs) with the answers the test gives, in order.
/// </summary>
internal sealed class Desktop
{
    private readonly Queue<Action<Form>> _answers = new();
    private readonly HashSet<Form> _seen = new();

    /// <summary>The text of every message box, and the title of every other window, in the order they opened.</summary>
    public readonly List<string> Shown = new();

    /// <summary>
    /// One UI thread for every test: Mono's Windows Forms hands async continuations to the
    /// thread that first used it.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = StartUiThread();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var item in work.GetConsumingEnumerable()) item(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    public static void Run(Action<Desktop> body, params Action<Form>[] answers)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                var desktop = new Desktop();
                foreach (var a in answers) desktop._answers.Enqueue(a);
                using var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (_, _) => desktop.AnswerNewWindows(ref error);
                timer.Start();
                ThreadExceptionEventHandler onError = (_, e) => error ??= e.Exception;
                Application.ThreadException += onError;
                try { body(desktop); }
                finally
                {
                    Application.ThreadException -= onError;
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
                }
                if (desktop._answers.Count > 0)
                    throw new Exception(desktop._answers.Count + " answer(s) were not used; shown: " + string.Join(" | ", desktop.Shown));
            }
            catch (Exception e) { error ??= e; }
            finally { done.Set(); }
        });
        if (!done.Wait(TimeSpan.FromSeconds(120))) throw new TimeoutException("The windows did not finish.");
        if (error is not null) throw new Exception(error.Message, error);
    }

    /// <summary>A window the test opened itself: it is not answered.</summary>
    public T Own<T>(T form) where T : Form
    {
        _seen.Add(form);
        form.Show();
        Pump();
        return form;
    }

    /// <summary>Lets the windows work until <paramref name="done"/> holds.</summary>
    public void WaitFor(Func<bool> done, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Waited in vain for " + what);
            Pump();
        }
    }

    public void Pump()
    {
        for (var i = 0; i < 5; i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private void AnswerNewWindows(ref Exception? error)
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !_seen.Contains(f)).ToList())
        {
            _seen.Add(form);
            Shown.Add(form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? form.Text);
            if (_answers.Count == 0)
            {
                error ??= new Exception("No answer for the window: " + Shown.Last());
                form.Close();
                continue;
            }
            try { _answers.Dequeue()(form); }
            catch (Exception e) { error ??= e; form.Close(); }
        }
    }

    // ------------------------------------------------------------- answers ---

    public static Action<Form> Press(DialogResult result) => form => form.DialogResult = result;

    /// <summary>Types the values into a dialog's text boxes, in order, and presses OK.</summary>
    public static Action<Form> Fill(params string[] values) => dialog =>
    {
        var inputs = All<TextBox>(dialog).ToList();
        for (var i = 0; i < values.Length; i++) inputs[i].Text = values[i];
        Click(dialog, "OK");
    };

    /// <summary>Chooses <paramref name="path"/> in an open or save file dialog.</summary>
    public static Action<Form> ChooseFile(string path) => form =>
    {
        var name = All<ComboBox>(form).First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
        name.Text = path;
        All<Button>(form).First(b => b.Text.Replace("&", "") is "Open" or "Save").PerformClick();
    };

    // ------------------------------------------------------------- reading ---

    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(All<T>(c)));

    public static void Click(Control root, string text) =>
        All<Button>(root).First(b => b.Text.Replace("&&", "&") == text).PerformClick();

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
}
