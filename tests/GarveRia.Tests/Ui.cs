using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarveRia.Tests
{
    // Windows Forms work runs on an STA thread of its own, its messages pumped by hand.
    internal static class Ui
    {
        internal static void Run(Action test)
        {
            // The test runs on its own thread, so an exception there cannot reach xUnit directly.
            // It is kept here and rethrown after Join with its original stack trace.
            ExceptionDispatchInfo failure = null;
            Thread thread = new Thread(() =>
            {
                try { test(); }
                catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            });
            // Windows Forms needs an STA thread, and the apartment can only be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) failure.Throw();
        }

        internal static void Until(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > deadline) throw new TimeoutException();
                // Pumping messages lets form events, timers and painting run while the condition
                // is polled. After 30 seconds a TimeoutException is thrown.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        internal static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        internal static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
        }

        // The main window as the program starts it, once its preview is up.
        internal static void WithMainWindow(Action<FormGarveRia> test)
        {
            Run(() =>
            {
                FormGarveRia form = new FormGarveRia();
                form.Show();
                try
                {
                    // A window that closes itself during start also ends the wait, so it fails the
                    // assert below instead of timing out.
                    Until(() => form.IsDisposed || (Preview(form) != null && Preview(form).Visible));
                    Assert.False(form.IsDisposed, "the start closed the window");
                    test(form);
                }
                finally
                {
                    // Close on a disposed form throws ObjectDisposedException.
                    if (!form.IsDisposed)
                    {
                        form.Close();
                    }
                }
            });
        }

        internal static string TempFile(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
        }

        internal static FormMJPEGVideo Preview(FormGarveRia form)
        {
            return Field<FormMJPEGVideo>(form, "MjpegVideoForm");
        }

        // The client size that the program gave the preview: Mono draws a caption on a tool window
        // without control box or text, which Windows leaves off, so its ClientSize comes out shorter.
        internal static Size PreviewClientSize(FormGarveRia form)
        {
            FormMJPEGVideo preview = Preview(form);
            return preview.Size - new Size(Field<int>(preview, "iFrameWidth"), Field<int>(preview, "iFrameHeight"));
        }

        // Answers the message boxes that the call shows, as a person would.
        internal static void AnsweringMessageBoxes(Action call)
        {
            // This timer ticks inside the modal loop a box runs, so it fires while the call is
            // still blocked.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // The forms are copied first because closing them changes OpenForms.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        box.Close();
                    }
                };
                timer.Start();
                call();
            }
        }
    }
}
