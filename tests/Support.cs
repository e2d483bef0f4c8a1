using System;
using Xunit;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ScreensConnect.Tests
{
    // The stand-ins' logs, written by tests/run into the throwaway HOME, and waits on the program.
    internal static class Support
    {
        internal static string Log(string name) => File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), name));

        internal static async Task WaitFor(Func<bool> condition, int seconds = 30)
        {
            for (int tries = 0; !condition() && tries < seconds * 10; tries++)
                await Task.Delay(100);
        }

        internal static async Task<T> WithTimeout<T>(Task<T> task, int seconds = 60)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(seconds * 1000)));
            return await task;
        }

        // Closes the message boxes the program shows while the action runs, as a user would.
        internal static async Task<T> DismissingMessageBoxes<T>(Func<Task<T>> action)
        {
            Task<T> task = Task.Run(action);
            while (!task.IsCompleted)
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    form.BeginInvoke((Action)form.Close);
                await Task.WhenAny(task, Task.Delay(200));
            }
            return await task;
        }
    }
}
