using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace OBVEVIK.Tests
{
    // One UI thread for the whole run, as the program has: forms, the board's mutexes and
    // the USB pipes all belong to it. Tests hand it their steps with Ui.Run.
    static class Ui
    {
        /// <summary>
        /// A control whose handle belongs to the UI thread; Invoke on it runs code on that thread.
        /// </summary>
        static Control marshal;

        public static void Run(Action body)
        {
            if (marshal == null) Start();
            Exception err = null;
            // Invoke blocks until the body has run. An exception is caught on the UI thread and
            // thrown again here, with the stack trace from the UI thread.
            marshal.Invoke(new Action(() => { try { body(); } catch (Exception e) { err = e; } }));
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        public static T Run<T>(Func<T> body)
        {
            T r = default(T);
            Run(() => { r = body(); });
            return r;
        }

        static void Start()
        {
            var ready = new ManualResetEvent(false);
            var t = new Thread(() =>
            {
                marshal = new Control();
                var h = marshal.Handle;                                   // created on this thread
                // ready is set only after the handle exists, so Run never calls Invoke on a
                // control without a handle.
                ready.Set();
                Application.Run();
            });
            // Background, so the message loop never keeps the process alive. Windows Forms dialogs
            // need a single-threaded apartment.
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            // On exit the UI thread's message loop is ended.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => marshal.Invoke(new Action(Application.ExitThread));
        }

        // Waits on the test thread while the UI thread goes on (AGC updates, BeginInvoke).
        public static void Wait(int ms) { Thread.Sleep(ms); Run(() => Application.DoEvents()); }

        public static T Find<T>(Control form, string name) where T : Control
        {
            // Single throws when the name is missing or found twice.
            return (T)form.Controls.Find(name, true).Single();
        }

        public static string Log(MainForm mf) { return Find<RichTextBox>(mf, "richTextBox_debug").Text; }

        // The program's start: the main window, shown.
        public static MainForm Main()
        {
            var mf = new MainForm();
            mf.Show();
            return mf;
        }

        // Clicks the main window's menu item with this text and returns the window it opened, if any.
        public static Form Menu(MainForm mf, string text)
        {
            // The open windows are noted first, so the one the click adds can be told apart. The
            // result is null if no window stays open.
            var before = Application.OpenForms.Cast<Form>().ToList();
            // Only the first level of each menu's drop-down items is searched.
            mf.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.Cast<ToolStripItem>())
                .Single(i => i.Text == text).PerformClick();
            return Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f));
        }

        // Raises a window event as the window system does (OnDeactivate, OnMouseWheel, ...).
        public static void Raise(Control c, string method, EventArgs e)
        {
            // The On... methods are protected, so they are looked up as non-public instance
            // methods.
            c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // Obvevik's mutex: the thread that holds it has the board.
        public static Mutex Board
        {
            get { return (Mutex)typeof(Obvevik).GetField("mutex_obvevik", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        // True when no thread holds the board, tried from another thread.
        public static bool BoardFree()
        {
            var m = Board;
            bool free = false;
            // A mutex can be taken again by the thread that owns it, so testing from the UI thread
            // would report held as free. A successful WaitOne(0) is released at once.
            var t = new Thread(() => { free = m.WaitOne(0); if (free) m.ReleaseMutex(); });
            t.Start();
            t.Join();
            return free;
        }

        // Answers the modal dialogs that the next steps open, in order: a path for a file
        // dialog (null cancels it), "Yes", "No" or "OK" for a message box.
        public static void Answer(params string[] answers)
        {
            // Must be called before the step that opens the dialog, as that step blocks. A Windows
            // Forms timer ticks through the UI thread's message loop, which a modal dialog keeps
            // running.
            var q = new Queue<string>(answers);
            var answered = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Once every answer is used the timer stops and disposes itself.
                if (q.Count == 0) { timer.Stop(); timer.Dispose(); return; }
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // answered keeps a closing dialog from taking a second answer on a later tick.
                    if (!f.Visible || answered.Contains(f)) continue;
                    string kind = f.GetType().FullName;
                    var buttons = All(f).OfType<Button>().ToList();
                    if (kind.Contains("MessageBox"))
                    {
                        answered.Add(f);
                        buttons.First(b => b.Text == q.Peek()).PerformClick();
                        q.Dequeue();
                    }
                    else if (kind.Contains("DialogForm"))
                    {
                        answered.Add(f);
                        string path = q.Dequeue();
                        if (path == null) { buttons.First(b => b.Text == "Cancel").PerformClick(); continue; }
                        // The file name box is taken to be the first plain ComboBox with DropDown
                        // style.
                        All(f).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                        buttons.First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
                    }
                }
            };
            timer.Start();
        }

        static IEnumerable<Control> All(Control c)
        {
            // Walks nested controls depth first, parents before their children.
            foreach (Control x in c.Controls)
            {
                yield return x;
                foreach (Control y in All(x)) yield return y;
            }
        }
    }
}
