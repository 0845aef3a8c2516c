/*
 * Holds state shared by every test in the process. The static constructor points
 * MONO_REGISTRY_PATH at a folder under a per-process temp root and writes the line name prefix and
 * separator under the TSP key. Init is empty; calling it only makes sure that constructor has run.
 * TspValues writes registry values and returns a disposable that deletes them again. WaitFor polls
 * a condition, and Capture collects written lines behind a lock so tests can poll them while
 * another thread writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One registry (MONO_REGISTRY_PATH) for the whole run, set before anything reads it, and a
    /// fresh application data folder for each test that asks for one.
    /// </summary>
    public static class TestEnvironment
    {
        public const string TspKey = @"Software\CYTEREN\TSP";
        /// <summary>
        /// The process id keeps separate test runs from sharing registry and data folders.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "cyteren-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            using (var key = Registry.LocalMachine.CreateSubKey(TspKey))
            {
                key.SetValue("LineNamePrefix", "Test Line");
                key.SetValue("LineNameSeparator", "/");
            }
        }

        /// <summary>
        /// Any static member access runs the static constructor once, so calling Init again does
        /// nothing.
        /// </summary>
        public static void Init()
        {
        }

        public static string NewDataFolder()
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The variable is process-wide, so each later call points every following config read
            // at the newer folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            return folder;
        }

        /// <summary>Sets TSP registry values for one test; null removes a value.</summary>
        public static IDisposable TspValues(params object[] nameValuePairs)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(TspKey))
            {
                // Arguments come in name/value pairs: a value of null deletes that name, and an
                // odd count makes nameValuePairs[i + 1] throw. DeleteValue with false does not
                // throw when the value is absent.
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                {
                    if (nameValuePairs[i + 1] == null) key.DeleteValue((string)nameValuePairs[i], false);
                    else key.SetValue((string)nameValuePairs[i], nameValuePairs[i + 1]);
                }
            }
            // The cleanup deletes every name it was given, including those set to null, rather
            // than restoring earlier values.
            return new Cleanup(() =>
            {
                using (var key = Registry.LocalMachine.CreateSubKey(TspKey))
                    for (int i = 0; i < nameValuePairs.Length; i += 2) key.DeleteValue((string)nameValuePairs[i], false);
            });
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 10)
        {
            // The deadline is checked only after the condition fails, so a condition that is
            // already true returns at once. Polling every 50 ms gives about 200 checks in the
            // default 10 seconds.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        private class Cleanup : IDisposable
        {
            private readonly Action action;
            public Cleanup(Action action) { this.action = action; }
            public void Dispose() { action(); }
        }
    }

    /// <summary>Everything a program writes, line by line, safe to read while it is written.</summary>
    public class Capture : StringWriter
    {
        public string Text
        {
            // Reading locks the same object as WriteLine, so a reader never sees a line that is
            // only half appended.
            get { lock (this) return ToString(); }
        }

        public override void WriteLine(string value)
        {
            lock (this) base.WriteLine(value);
        }

        public bool Has(string text)
        {
            return Text.Contains(text);
        }

        public void WaitFor(string text, int seconds = 10)
        {
            // The failure message includes everything captured so far, so a timeout shows what was
            // actually written.
            TestEnvironment.WaitFor(() => Has(text), "'" + text + "' in" + Environment.NewLine + Text, seconds);
        }

        /// <summary>Whether the lines after the first one holding 'after' hold 'text'.</summary>
        public bool HasAfter(string after, string text)
        {
            var all = Text;
            var at = all.IndexOf(after, StringComparison.Ordinal);
            // The search for text starts just past the first match of after, with ordinal
            // comparison. So "state=Connected … state=Disconnected" gives true, but Disconnected
            // written only before Connected gives false.
            return at >= 0 && all.IndexOf(text, at + after.Length, StringComparison.Ordinal) >= 0;
        }
    }
}
