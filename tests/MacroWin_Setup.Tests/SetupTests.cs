/*
 * Tests run the real setup dialogs from start to finish. Each test gets a fresh temporary root,
 * points InstallationOptions at a MacroWin folder inside it and sets SCHTASKS_DIR to a tasks
 * folder there; Dispose deletes the whole root. Drive runs modal dialog code while a timer lets a
 * callback inspect every visible form. Find searches the control tree, and Press clicks a button
 * by its text. RunMain runs the full Main flow, while ShowInstall runs only the install page and
 * returns its result.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MacroWin_Setup.Tests
{
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives every test its own root and
        /// no test sees another's files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string directory;
        private readonly string tasks;

        public SetupTests()
        {
            directory = Path.Combine(root, "MacroWin");
            tasks = Path.Combine(root, "tasks");
            Directory.CreateDirectory(root);
            InstallationOptions.InstallationDirectory = directory;
            // The tests read the registered task from a file named "MacroWin Update" in this
            // folder, and one test blocks registration by putting a file at this path.
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", tasks);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Runs the dialog code while a timer hands every open form to onTick on the UI thread, so
        /// a test can read the pages and press their buttons, message boxes included.
        /// </summary>
        private static void Drive(Action run, Action<Form> onTick)
        {
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // ToList takes a snapshot because onTick may press buttons that close forms,
                    // which would change OpenForms while it is being enumerated.
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                        onTick(form);
                };
                timer.Start();
                // run blocks inside ShowDialog's message loop, which also dispatches the timer's
                // ticks on this thread; the timer is disposed once run returns.
                run();
            }
        }

        private static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            // Searches depth first: the direct children are checked before recursing into each
            // child in order. The result is null when nothing matches.
            return parent.Controls.OfType<T>().FirstOrDefault(match) ?? parent.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);
        }

        private static bool Press(Form form, string type, string text)
        {
            // Comparing the type name lets a test target forms it has no type for, such as
            // "MessageBoxForm". It returns true only when a click happened, and callers OR that
            // into their flags.
            var button = form.GetType().Name == type ? Find<Button>(form, b => b.Text == text) : null;
            button?.PerformClick();
            return button != null;
        }

        private static void RunMain()
        {
            // Main takes no parameters, so it is invoked with a null argument array.
            typeof(CfrmInstall).Assembly.EntryPoint.Invoke(null, null);
        }

        private static DialogResult ShowInstall(Action<Form> onTick)
        {
            using (var install = new CfrmInstall())
            {
                Drive(() => install.ShowDialog(), onTick);
                return install.DialogResult;
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InstallAndFinish(bool launch)
        {
            ProgressBar bar = null;
            Drive(RunMain, form =>
            {
                // The bar is re-read on each tick, so after the run it holds the last value the
                // install page showed.
                if (form is CfrmInstall)
                    bar = Find<ProgressBar>(form, p => true);
                if (form is CfrmComplete)
                {
                    Find<CheckBox>(form, c => true).Checked = launch;
                    Press(form, "CfrmComplete", "Finish");
                }
            });

            Assert.Equal(100, bar.Value);
            // started.log is excluded because the launched MacroWin appends it beside itself when
            // the launch option is on.
            Assert.Equal(64, Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Count(f => Path.GetFileName(f) != "started.log"));
            Assert.True(File.Exists(Path.Combine(directory, "Custom Triggers", "Custom Trigger.exe")));
            Assert.True(File.Exists(Path.Combine(directory, "Resources", "mw14.dat")));
            var resources = new ResourceManager("MacroWin_Setup.Properties.Resources", typeof(CfrmInstall).Assembly);
            Assert.Equal(resources.GetObject("MacroWin"), File.ReadAllBytes(InstallationOptions.ExecutablePath));
            Assert.Equal(resources.GetString("MacroWin_exe"), File.ReadAllText(Path.Combine(directory, "MacroWin.exe.config")));
            Assert.Contains(directory + "\\Update.exe", File.ReadAllText(Path.Combine(tasks, "MacroWin Update")));

            string log = Path.Combine(directory, "started.log");
            // Process.Start does not wait for the program, so this polls for up to 50 × 100 ms = 5
            // s. When launch is false, the loop always waits the full 5 s before checking that the
            // log is absent.
            for (int i = 0; i < 50 && !File.Exists(log); i++)
                Thread.Sleep(100);
            Assert.Equal(launch, File.Exists(log));
        }

        [Fact]
        public void CancelDuringInstallRollsBackAndFinishShowsAbort()
        {
            CfrmInstall install = null;
            bool aborted = false;
            Drive(RunMain, form =>
            {
                // Cancel is pressed only once the progress bar has moved past 0, so the cancel
                // lands during the install rather than before it.
                if (form is CfrmInstall && Find<ProgressBar>(form, p => true).Value > 0 && Press(form, "CfrmInstall", "Cancel"))
                    install = (CfrmInstall)form;
                if (form is CfrmComplete)
                {
                    // An aborted finish page must hide the launch checkbox and show a label
                    // starting "Setup was aborted".
                    aborted = !Find<CheckBox>(form, c => true).Visible && Find<Label>(form, l => l.Text.StartsWith("Setup was aborted")) != null;
                    Press(form, "CfrmComplete", "Finish");
                }
            });

            Assert.Equal(DialogResult.Cancel, install.DialogResult);
            Assert.True(aborted);
            Assert.False(InstallationOptions.LaunchMacroWin);
            Assert.False(Directory.Exists(directory));
        }

        [Theory]
        [InlineData("Yes", DialogResult.OK)]
        [InlineData("No", DialogResult.Cancel)]
        public void RunningCopyIsAwaitedOrCancels(string answer, DialogResult expected)
        {
            Directory.CreateDirectory(directory);
            bool answered = false, writtenWhileLocked = false;
            // Holding MacroWin.exe open with FileShare.None makes Tool.FileLocked report it as
            // locked, as if a copy were running.
            using (var running = new FileStream(InstallationOptions.ExecutablePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                var result = ShowInstall(form =>
                {
                    // On the tick after the answer, this records whether Launcher.exe appeared
                    // while the lock was still held, then releases the lock. A disposed FileStream
                    // reports CanRead false, so this runs only once.
                    if (answered && running.CanRead)
                    {
                        writtenWhileLocked |= File.Exists(Path.Combine(directory, "Launcher.exe"));
                        running.Dispose();
                    }
                    answered |= Press(form, "MessageBoxForm", answer);
                });

                Assert.Equal(expected, result);
            }

            Assert.True(answered);
            Assert.False(writtenWhileLocked);
            Assert.Equal(expected == DialogResult.OK, File.Exists(Path.Combine(directory, "Launcher.exe")));
            Assert.True(File.Exists(InstallationOptions.ExecutablePath));
        }

        [Fact]
        public void UnwritableFileAsksToRetryAndNoRollsBackOnlyWhatWasWritten()
        {
            // A directory named Uninstall.exe blocks the file of that name from being written. The
            // setup did not create it, so it must survive the rollback.
            Directory.CreateDirectory(Path.Combine(directory, "Uninstall.exe"));
            bool asked = false;

            Assert.Equal(DialogResult.Cancel, ShowInstall(form => asked |= Press(form, "MessageBoxForm", "No")));
            Assert.True(asked);
            Assert.True(Directory.Exists(Path.Combine(directory, "Uninstall.exe")));
            Assert.False(File.Exists(Path.Combine(directory, "Launcher.exe")));
        }

        [Fact]
        public void RefusedTaskIsReportedAndRollsBack()
        {
            // A file at the task folder's path makes registration fail, so AddUpdateTask throws.
            // The install page then shows the error with an OK button and removes the installed
            // directory.
            File.WriteAllText(tasks, "a file where the task folder must be");
            bool told = false;

            Assert.Equal(DialogResult.Cancel, ShowInstall(form => told |= Press(form, "MessageBoxForm", "OK")));
            Assert.True(told);
            Assert.False(Directory.Exists(directory));
        }

        [Fact]
        public void FileLockedOnlyWhileOpenedExclusively()
        {
            string path = Path.Combine(root, "file");
            // A missing file reports false, an existing file that no one holds open reports false,
            // and the file reports true only while it is held exclusively.
            Assert.False(Tool.FileLocked(path));
            File.WriteAllText(path, "");
            Assert.False(Tool.FileLocked(path));
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.True(Tool.FileLocked(path));
        }
    }
}
