// Stand-in for the plug-in host's SDK, which can't be had here: only the members that the
// plug-in calls, doing the work that their callers expect of them.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evritra.Modern.ImController.ImClient.Models;

namespace Evritra.Modern.Utilities.Services.Logging
{
    /// <summary>
    /// Writes each entry as one line to standard error while logging is enabled.
    /// </summary>
    public static class Logger
    {
        public enum LogSeverity
        {
            Info
        }

        public static bool IsLoggingEnabled { get; set; }

        public static void Log(LogSeverity severity, string szMessage)
        {
            Write(severity.ToString(), szMessage);
        }

        public static void Log(Exception ex, string szMessage)
        {
            Write("Error", szMessage + ": " + ex.Message);
        }

        private static void Write(string szSeverity, string szMessage)
        {
            if (IsLoggingEnabled)
            {
                Console.Error.WriteLine("[" + szSeverity + "] " + szMessage);
            }
        }
    }
}

namespace Evritra.Modern.CoreTypes.Events.Registry
{
    /// <summary>
    /// Names of the host's registry-change monitor and its trigger.
    /// </summary>
    public class RegistryEventConstants
    {
        public static RegistryEventConstants Get { get; } = new RegistryEventConstants();
        public string RegistryEventMonitorName { get; } = "RegistryEventMonitor";
        public string RegistryEventTriggerName { get; } = "RegistryChanged";
    }
}

namespace Evritra.Modern.ImController.ImClient.Models
{
    /// <summary>
    /// The event handed to a handler: the monitor that raised it and its trigger.
    /// </summary>
    public class EventReaction
    {
        public string Monitor { get; set; }
        public string Trigger { get; set; }
    }

    public class EventResponse
    {
        public string DataType { get; set; }
        public string Data { get; set; }
    }
}

namespace Evritra.Modern.ImController.PluginUtilities
{
    public interface IPlugin
    {
        string HandleEvent(string eventXml);
        string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent);
    }

    /// <summary>
    /// Keeps each event handler under its monitor and trigger.
    /// </summary>
    public class CommandMapper
    {
        private readonly Dictionary<(string, string), Func<EventReaction, Task<EventResponse>>> _eventHandlers =
            new Dictionary<(string, string), Func<EventReaction, Task<EventResponse>>>();

        public void RegisterEventHandler(string szMonitorName, string szTriggerName, Func<EventReaction, Task<EventResponse>> objHandler)
        {
            _eventHandlers[(szMonitorName, szTriggerName)] = objHandler;
        }

        internal Func<EventReaction, Task<EventResponse>> GetEventHandler(string szMonitorName, string szTriggerName)
        {
            _eventHandlers.TryGetValue((szMonitorName, szTriggerName), out Func<EventReaction, Task<EventResponse>> objHandler);
            return objHandler;
        }
    }

    /// <summary>
    /// Turns the host's XML into calls on the handlers of a CommandMapper, and their answers
    /// back into XML.
    /// </summary>
    public class PluginEntryWrapper
    {
        private readonly CommandMapper _commandMapper;

        public PluginEntryWrapper(CommandMapper commandMapper)
        {
            _commandMapper = commandMapper;
        }

        /// <summary>
        /// Reads the monitor and trigger from &lt;Event&gt;&lt;Monitor/&gt;&lt;Trigger/&gt;&lt;/Event&gt;
        /// and answers with the response of the handler registered under them.
        /// </summary>
        public string HandleEvent(string eventXml)
        {
            XElement objEvent = XElement.Parse(eventXml);
            EventReaction objReaction = new EventReaction
            {
                Monitor = (string)objEvent.Element("Monitor"),
                Trigger = (string)objEvent.Element("Trigger")
            };
            Func<EventReaction, Task<EventResponse>> objHandler = _commandMapper.GetEventHandler(objReaction.Monitor, objReaction.Trigger);
            if (objHandler == null)
            {
                return ToXml("error", "No handler is registered for monitor " + objReaction.Monitor + ", trigger " + objReaction.Trigger);
            }
            EventResponse objResponse = objHandler(objReaction).GetAwaiter().GetResult();
            return ToXml(objResponse.DataType, objResponse.Data);
        }

        /// <summary>
        /// The mapper holds no request handlers, so a request, &lt;Request&gt;&lt;Contract/&gt;&lt;/Request&gt;,
        /// is answered that none is registered for its contract.
        /// </summary>
        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            return ToXml("error", "No handler is registered for contract " + (string)XElement.Parse(contractRequestXml).Element("Contract"));
        }

        private static string ToXml(string szDataType, string szData)
        {
            return new XElement("Response", new XElement("DataType", szDataType), new XElement("Data", szData)).ToString(SaveOptions.DisableFormatting);
        }
    }
}
