/*
 * Tests the plug-in end to end. Each event test writes the previous mode, its timestamp and the
 * metrics opt-in to the registry, raises one registry-change event and checks both the answer's
 * Data and the telemetry captured from standard output. The later-event test expects values
 * written after construction to show up, so each event is expected to read the registry afresh.
 * The request test checks that the returned XML and the callback's argument agree.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Evritra.Modern.CoreTypes.Events.Registry;
using Microsoft.Win32;
using Xunit;

namespace Evritra.Modern.Plugins.MultimodeDetectPlugin.Tests
{
    /// <summary>
    /// Drives PluginEntry as the host does, against the real (Mono) registry; one class, so the
    /// tests that share the registry and standard output run one at a time.
    /// </summary>
    public class PluginEntryTests
    {
        private static readonly string szEventXml = "<Event><Monitor>" + RegistryEventConstants.Get.RegistryEventMonitorName
            + "</Monitor><Trigger>" + RegistryEventConstants.Get.RegistryEventTriggerName + "</Trigger></Event>";

        private static void SetPrevMode(string szMode, int nSecondsAgo)
        {
            using (RegistryKey objKey = Registry.LocalMachine.CreateSubKey(Constants.szRegMultimodeKey))
            {
                objKey.SetValue(Constants.szRegPrevMultimode, szMode);
                // The timestamp is stored as local time formatted by the current culture. For
                // example, nSecondsAgo = 150 stores a time 150 s ago, so the logged duration
                // should be 150 plus however long the test takes.
                objKey.SetValue(Constants.szPrevTimeStamp, DateTime.Now.AddSeconds(-nSecondsAgo).ToString());
            }
        }

        private static void SetOptIn(int? nOptIn)
        {
            // Passing false means a missing key doesn't throw. Deleting first clears the previous
            // test's opt-in, so a null argument leaves no key at all, which is a different case
            // from a stored 0.
            Registry.CurrentUser.DeleteSubKeyTree(Constants.szRegMetricsKey, false);
            if (nOptIn.HasValue)
            {
                using (RegistryKey objKey = Registry.CurrentUser.CreateSubKey(Constants.szRegMetricsKey))
                {
                    objKey.SetValue(Constants.szRegSettingsMetrics, nOptIn.Value);
                }
            }
        }

        /// <summary>
        /// Hands the plug-in one registry-change event; returns the answer's Data and what was
        /// written to standard output.
        /// </summary>
        private static (string, string) RaiseEvent(PluginEntry objPlugin)
        {
            TextWriter objOut = Console.Out;
            StringWriter objCaptured = new StringWriter();
            // Telemetry goes to Console.Out, so redirecting it captures that line; the finally
            // block restores the writer even when HandleEvent or the parse throws.
            Console.SetOut(objCaptured);
            try
            {
                // The tuple's elements are evaluated left to right, so HandleEvent finishes before
                // the captured text is read.
                return ((string)XElement.Parse(objPlugin.HandleEvent(szEventXml)).Element("Data"), objCaptured.ToString());
            }
            finally
            {
                Console.SetOut(objOut);
            }
        }

        private static int Duration(string szTelemetry)
        {
            // If nothing matches, Groups[1].Value is empty and int.Parse throws, failing the test;
            // a negative number still parses and then fails the range check.
            return int.Parse(Regex.Match(szTelemetry, @"TaskDuration=(-?\d+)").Groups[1].Value);
        }

        [Fact]
        public void RegistryChange_OptedIn_LogsModeLeftAndItsDuration()
        {
            SetPrevMode("Tablet", 150);
            SetOptIn(1);

            (string szData, string szTelemetry) = RaiseEvent(new PluginEntry());

            Assert.Equal("True", szData);
            Assert.Contains("event=TaskAction", szTelemetry);
            Assert.Contains("TaskName=ChangeMode", szTelemetry);
            Assert.Contains("Trigger=mode: Tablet;", szTelemetry);
            // Allows up to 5 s between SetPrevMode and the event.
            Assert.InRange(Duration(szTelemetry), 150, 155);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(null)]
        public void RegistryChange_NotOptedIn_LogsNothing(int? nOptIn)
        {
            SetPrevMode("Tablet", 150);
            SetOptIn(nOptIn);

            (string szData, string szTelemetry) = RaiseEvent(new PluginEntry());

            Assert.Equal("False", szData);
            // An empty string means nothing at all was written to standard output.
            Assert.Equal(string.Empty, szTelemetry);
        }

        [Fact]
        public void RegistryChange_LaterEvent_LogsTheModeLeftThen()
        {
            SetPrevMode("Tablet", 150);
            SetOptIn(1);
            PluginEntry objPlugin = new PluginEntry();
            RaiseEvent(objPlugin);
            // Rewritten after the first event on the same instance; the second event must report
            // Tent and about 30 s.
            SetPrevMode("Tent", 30);

            (string szData, string szTelemetry) = RaiseEvent(objPlugin);

            Assert.Contains("Trigger=mode: Tent;", szTelemetry);
            Assert.InRange(Duration(szTelemetry), 30, 35);
        }

        [Fact]
        public void AppRequest_AnswersForItsContractThroughReturnAndCallback()
        {
            string szCallback = null;

            string szAnswer = new PluginEntry().HandleAppRequest("<Request><Contract>Evritra.Multimode.GetMode</Contract></Request>",
                szResponse => { szCallback = szResponse; return true; }, null);

            Assert.Contains("Evritra.Multimode.GetMode", (string)XElement.Parse(szAnswer).Element("Data"));
            Assert.Equal(szAnswer, szCallback);
        }
    }
}
