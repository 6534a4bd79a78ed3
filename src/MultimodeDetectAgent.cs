/*
 * Logs a "TaskAction" telemetry event describing the device's recorded mode and how long it has
 * been in that mode. The event is logged only when the current user has opted in to metrics.
 * CreateMultimodeUpdateResponce is the entry point: it calls CreateTelemetryData and wraps its
 * true/false result in an EventResponse. Mode and the mode-change timestamp come from the 64-bit
 * local-machine registry view, while the opt-in flag comes from the current user's hive. Registry
 * failures are logged and replaced by fallback values rather than thrown. The constructor caches
 * the assembly version that the lazily created telemetry logger is built with.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Evritra.ImController.EventLogging;
using Evritra.ImController.EventLogging.Model;
using Evritra.ImController.EventLogging.Services;
using Evritra.Modern.ImController.ImClient.Models;
using Microsoft.Win32;

using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.MultimodeDetectPlugin
{
    public class MultimodeDetectAgent
    {

        private string szPluginVersion = string.Empty;
        private string szYogaMode = string.Empty;
        private string szTimeElapsed = string.Empty;

        /// <summary>
        /// Mode and elapsed time are first read here, when the responder is created; the mode is
        /// read again on every event.
        /// </summary>
        public MultimodeDetectAgent()
        {
            // Captured once here, because the telemetry logger reads this field when it is first
            // created.
            szPluginVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            szYogaMode = GetYogaMode();
            szTimeElapsed = GetModeTimeElapsed();
        }

        /// <summary>
        /// Create the multimode changed event responce
        /// </summary>

        public EventResponse CreateMultimodeUpdateResponce(bool blMetrics = true)
        {
            Constants.DbgWriteLine("Enter CreateMultimodeUpdateResponce");
            // Data is the bool's ToString, so the caller sees "True" when an event was logged and
            // "False" when metrics are disabled.
            EventResponse objResponce = new EventResponse
            {
                DataType = "string",
                Data = CreateTelemetryData().ToString()
            };

            return objResponce;
        }

        /// <summary>
        /// Get the value from registry with given key and valuename
        /// </summary>
        private string GetValueFromRegistry(string szRegKey, string szRegValue)
        {
            // A missing key, a missing value or a non-string value returns null. An exception
            // before the lookup returns this empty string instead.
            string szCurrentValueName = string.Empty;
            RegistryKey registryKey = null;
            try
            {
                // The 64-bit view is forced so the same key is read whether the process runs as
                // 32-bit or 64-bit.
                registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                registryKey = registryKey.OpenSubKey(szRegKey);
                if (registryKey == null)
                {
                    return null;
                }
                Object o = registryKey.GetValue(szRegValue);
                if (o == null)
                {
                    return null;
                }
                // The "as" cast yields null for non-string registry types such as DWORD, so those
                // are treated like a missing value.
                szCurrentValueName = o as string;

                if (szCurrentValueName == null)
                {
                    return null;
                }


            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception thrown in GetValueFromRegistry");
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
            return szCurrentValueName;
        }

        /// <summary>
        /// Get the previous device mode
        /// </summary>
        private String GetYogaMode()
        {
            // This reads the PrevMode value, not CurrentMode. A null or empty result appears in
            // the event as the bare text "mode: ".
            return GetValueFromRegistry(Constants.szRegMultimodeKey, Constants.szRegPrevMultimode);



        }

        private TelemetryLogger companionTelemetryLogger;
        /// <summary>
        /// Lazily builds the logger on first use. If construction throws, this getter returns null
        /// and leaves the field null, so the next access tries again. The setter can replace the
        /// logger outright.
        /// </summary>
        public TelemetryLogger SendTelemetryDataForTangram
        {
            get
            {
                try
                {
                    if (companionTelemetryLogger == null)
                    {
                        companionTelemetryLogger = new TelemetryLogger(KnownConstants.AppChannel.Companion, Constants.szMultiModeAppName, szPluginVersion);
                    }

                    return companionTelemetryLogger;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                companionTelemetryLogger = value;
            }
        }

        /// <summary>
        /// Log the mode change telemetry event
        /// </summary>
        public bool CreateTelemetryData()
        {

            Constants.DbgWriteLine("Enter CreateTelemetryData()");

            // The opt-in check comes first, so with metrics disabled no mode or timestamp is read
            // and nothing is logged.
            if (!IsTelemetryEnable())
            {
                Constants.DbgWriteLine("CreateTelemetryData() -> Metrics function is disabled by user");
                Logger.Log(Logger.LogSeverity.Info, "CreateTelemetryData() -> Metrics function is disabled by user");

                return false;
            }

            // Reread on every event, so the trigger reflects the registry at event time, not at
            // construction.
            szYogaMode = GetYogaMode();
            // TaskDuration is whole seconds since the stored timestamp, or "NULL" when there is
            // none.
            UserEvent objUserEvent = new UserEvent("TaskAction", DataClassification.EndUserPseudonymousInformation, DateTime.Now)
            {
                Variables = new List<UserEventVariable>
                {
                    new UserEventVariable("TaskName",Constants.szTaskName),
                    new UserEventVariable("TriggerType","event"),
                    new UserEventVariable("Trigger","mode: "+szYogaMode),
                    new UserEventVariable("TaskParm","None"),
                    new UserEventVariable("TaskResultCode","0"),
                    new UserEventVariable("TaskResultDesc","NULL"),
                    new UserEventVariable("TaskDuration", GetModeTimeElapsed()),
                }
            };

            SendTelemetryDataForTangram.LogEvent(objUserEvent);

            Constants.DbgWriteLine("Enter CreateTelemetryData()");

            return true;
        }

        private bool IsTelemetryEnable()
        {
            bool bIsMetricsEnable = false;

            RegistryKey registryKey = null;
            try
            {
                // The opt-in flag is per user, so it is read from the current user's hive rather
                // than the machine hive.
                registryKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                registryKey = registryKey.OpenSubKey(Constants.szRegMetricsKey, false);

                if (registryKey == null)
                {
                    return false;
                }
                // A missing value converts to 0, which counts as disabled. A numeric string "1"
                // counts as enabled. A non-numeric or negative value throws, is caught and leaves
                // the result false.
                bIsMetricsEnable = Convert.ToUInt32(registryKey.GetValue(Constants.szRegSettingsMetrics)) == 1;

            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception thrown in IsMetricsLoggingEnable");
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
            return bIsMetricsEnable;

        }

        /// <summary>
        /// Get the timestamp of the previous mode change from registry
        /// </summary>
        /// <returns>DateTime</returns>
        private DateTime GetCurrentModeTimeStamp()
        {
            RegistryKey registryKey = null;
            // MaxValue serves as the "no timestamp" marker that GetModeTimeElapsed checks for.
            DateTime dtLogStart = DateTime.MaxValue;

            try
            {
                registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                registryKey = registryKey.OpenSubKey(Constants.szRegMultimodeKey);

                if (registryKey == null)
                {
                    return dtLogStart;
                }

                // The timestamp is read from PrevTimeStamp, not from ModeChangeTimeStamp.
                Object o = registryKey.GetValue(Constants.szPrevTimeStamp);

                if (o == null)
                {
                    return dtLogStart;
                }

                string strvalueData = o as String;

                if (strvalueData == null)
                {
                    return dtLogStart;
                }
                // The parse uses the current culture. On a FormatException the catch leaves
                // dtLogStart at MaxValue, which yields "NULL".
                dtLogStart = Convert.ToDateTime(strvalueData);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Exception thrown in GetCurrentTimeStamp");
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }
            return dtLogStart;
        }

        /// <summary>
        /// METRICS
        /// Get the mode time Elapsed
        /// </summary>
        private String GetModeTimeElapsed()
        {
            DateTime dtModeStart = GetCurrentModeTimeStamp();

            // Seconds rounded down; for example, 10:00:00 to 10:02:30.9 gives "150". A missing or
            // unreadable timestamp (the MaxValue fallback) gives "NULL".
            if (dtModeStart == DateTime.MaxValue)
            {
                return "NULL";
            }
            // A stored time later than now gives a negative count. For example, 10:00:05 read at
            // 10:00:00 gives "-5".
            return Math.Floor((DateTime.Now - dtModeStart).TotalSeconds).ToString();
        }

        /// <summary>
        /// Adds (60 - minutes) mod span.Minutes, which lands on the next multiple when span.Minutes
        /// divides 60. For a 15-minute span, 20 becomes 30, and 50 becomes 60, which wraps to 0 and
        /// adds an hour. Only the Minutes component of the span is used, so a one-hour span gives 0
        /// and a NaN remainder.
        /// </summary>
        private void RoundUpToNearest(ref double hours, ref double minutes, TimeSpan span)
        {
            if (minutes % span.Minutes != 0)
            {
                minutes += (60 - minutes) % span.Minutes;
                if (minutes == 60)
                {
                    minutes = 0;
                    hours += 1;
                }
            }
        }
    }
}
