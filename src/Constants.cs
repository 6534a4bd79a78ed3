/*
 * Holds the registry key paths and value names, the telemetry app identifiers and a debug-output
 * hook that the multimode plugin code reads from its static fields.
 */
using System;

namespace Evritra.Modern.Plugins.MultimodeDetectPlugin
{
    public class Constants
    {
        public static readonly String szRegMultimodeKey = @"SOFTWARE\\Evritra\\Multimode";
        public static readonly string szRegMultimode = "CurrentMode";
        public static readonly string szRegTimeElapsed = "TimeElapsed";
        public static readonly string szRegPrevMultimode = "PrevMode";
        public static readonly string szRegModeChangeTime = "ModeChangeTimeStamp";
        public static readonly string szPrevTimeStamp = "PrevTimeStamp";
        /// <summary>
        /// This path is opened under the current user's hive, unlike the multimode key, which is
        /// read from the local machine.
        /// </summary>
        public static readonly string szRegMetricsKey = @"Software\\Evritra\\Metrics";
        public static readonly string szRegSettingsMetrics = "com.evritra.companion";

        public static readonly string szMultiModeAppName = "ThinkMultiModeDetectPlugin";
        public static readonly string szAppKey = "JCI32DET5030";
        public static readonly string UpdateSuccess = "success";

        public static readonly string szTaskName = "ChangeMode";
        public static readonly int InvalidMultimode = -1;
        /// <summary>
        /// The body is empty, so every debug message passed here is discarded.
        /// </summary>
        public static void DbgWriteLine(string szOutput) { }
}
}
