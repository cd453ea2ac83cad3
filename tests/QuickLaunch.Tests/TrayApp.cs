using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Program reads settings.txt from the executable folder, which is the same for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickLaunch.Tests
{
    /// <summary>
    /// Starts Program as Main does (a Windows Forms synchronization context, then Initialize) on the
    /// one thread kept for programs, in a new working folder away from the executable's, and drives
    /// its tray menu.
    /// </summary>
    internal sealed class TrayApp
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        private TrayApp(Program program)
        {
            Program = program;
        }

        public Program Program { get; }

        /// <summary>settings.txt beside QuickLaunch.exe.</summary>
        public static string SettingsFile { get; } = Path.Combine(AppContext.BaseDirectory, "settings.txt");

        public ToolStripItemCollection Items => Field<ContextMenuStrip>("contextMenu").Items;

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ql-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// settings.txt names settingsFolder, or is left out when it is null. beforeStart runs on the
        /// program's thread before Initialize, where a dialog that Initialize shows can be answered.
        /// </summary>
        public static void Run(string settingsFolder, Action<TrayApp> body, Action beforeStart = null)
        {
            ExceptionDispatchInfo failure = null;
            var done = new ManualResetEventSlim();
            UiThread.Add(() =>
            {
                try
                {
                    RunHere(settingsFolder, body, beforeStart);
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    done.Set();
                }
            });
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "The program's thread did not finish.");
            failure?.Throw();
        }

        private static void RunHere(string settingsFolder, Action<TrayApp> body, Action beforeStart)
        {
            string previousDirectory = Environment.CurrentDirectory;
            var app = new TrayApp(new Program());
            try
            {
                Environment.CurrentDirectory = NewFolder();
                if (settingsFolder != null)
                    File.WriteAllText(SettingsFile, settingsFolder);
                else
                    File.Delete(SettingsFile);
                if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                beforeStart?.Invoke();
                app.Call("Initialize");
                app.WaitFor(() => app.Texts().FirstOrDefault() == "Ukončit program");
                body(app);
            }
            finally
            {
                Environment.CurrentDirectory = previousDirectory;
                app.Field<FileSystemWatcher>("fileWatcher")?.Dispose();
                app.Field<NotifyIcon>("notifyIcon")?.Dispose();
            }
        }

        /// <summary>
        /// One thread for all programs: Mono's synchronization context posts to the thread that
        /// first made one, so a thread per test would never see its awaits resume.
        /// </summary>
        private static readonly BlockingCollection<Action> UiThread = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var action in work.GetConsumingEnumerable())
                    action();
            })
            {
                IsBackground = true
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public T Field<T>(string name)
        {
            return (T)typeof(Program).GetField(name, Private).GetValue(Program);
        }

        public object Call(string method, params object[] args)
        {
            try
            {
                return typeof(Program).GetMethod(method, Private | BindingFlags.Static).Invoke(Program, args);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public string[] Texts(ToolStripItemCollection items = null)
        {
            return (items ?? Items).Cast<ToolStripItem>().Select(item => item is ToolStripSeparator ? "-" : item.Text).ToArray();
        }

        public ToolStripMenuItem Item(string text)
        {
            return Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text);
        }

        public void Click(string text)
        {
            Item(text).PerformClick();
        }

        /// <summary>Pumps the program's messages until the condition holds.</summary>
        public void WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < milliseconds, $"Not seen within {milliseconds} ms; the menu holds: {string.Join(" | ", Texts())}");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Waits, from a timer that ticks inside modal loops too, for a shown form whose caption is
        /// caption, then hands it its text and presses its button. The answer only records: the
        /// test asserts after the dialog has returned.
        /// </summary>
        public static void AnswerDialog(string caption, string button, Action<string> seen = null)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == caption);
                if (form == null)
                    return;

                timer.Dispose();
                // Mono's message box keeps its text in this field; other forms show it in their labels.
                var messageField = form.GetType().GetField("msgbox_text", Private);
                seen?.Invoke(messageField != null
                    ? (string)messageField.GetValue(form)
                    : string.Join("\n", Controls(form).OfType<Label>().Select(label => label.Text)));
                Controls(form).OfType<Button>().First(b => b.Text == button).PerformClick();
            };
            timer.Start();
        }

        private static Control[] Controls(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c))).ToArray();
        }

        /// <summary>A shell script with its run bit that writes its arguments and working folder beside itself.</summary>
        public static string Script(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "#!/bin/sh\necho \"$*|$(pwd)\" > \"$0.ran\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }
    }
}
