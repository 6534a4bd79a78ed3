// Stand-in for the telemetry client, which can't be had here: it sends nothing and writes each
// event as one line to standard output instead.
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.ImController.EventLogging.Model;

namespace Evritra.ImController.EventLogging
{
    public static class KnownConstants
    {
        public enum AppChannel
        {
            Companion
        }
    }
}

namespace Evritra.ImController.EventLogging.Model
{
    public enum DataClassification
    {
        EndUserPseudonymousInformation
    }

    public class UserEventVariable
    {
        public UserEventVariable(string szName, string szValue)
        {
            Name = szName;
            Value = szValue;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class UserEvent
    {
        public UserEvent(string szName, DataClassification classification, DateTime dtTime)
        {
            Name = szName;
            Classification = classification;
        }

        public string Name { get; }
        public DataClassification Classification { get; }
        public List<UserEventVariable> Variables { get; set; } = new List<UserEventVariable>();
    }
}

namespace Evritra.ImController.EventLogging.Services
{
    public class TelemetryLogger
    {
        private readonly string[] _header;

        public TelemetryLogger(KnownConstants.AppChannel channel, string szAppName, string szAppVersion)
        {
            _header = new[] { "channel=" + channel, "app=" + szAppName, "version=" + szAppVersion };
        }

        /// <summary>
        /// Writes the channel, app, version, event name, classification and every variable as
        /// name=value, separated by "; ".
        /// </summary>
        public void LogEvent(UserEvent objEvent)
        {
            IEnumerable<string> objFields = _header
                .Concat(new[] { "event=" + objEvent.Name, "classification=" + objEvent.Classification })
                .Concat(objEvent.Variables.Select(objVariable => objVariable.Name + "=" + objVariable.Value));
            Console.WriteLine(string.Join("; ", objFields));
        }
    }
}
