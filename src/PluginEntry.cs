/*
 * Connects the host's registry-change events to the multimode agent. The constructor enables
 * logging and creates one CommandMapper, which the PluginEntryWrapper wraps. On that same mapper
 * instance it registers the responder's handler under the registry monitor and trigger names, so
 * events routed by the wrapper reach it. HandleEvent and HandleAppRequest only forward to the
 * wrapper. On each registry event, the responder asks its single agent to log a mode-change
 * telemetry event and returns the resulting response.
 */
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.PluginUtilities;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Threading.Tasks;
using System.Threading;
using Evritra.Modern.CoreTypes.Events.Registry;

namespace Evritra.Modern.Plugins.MultimodeDetectPlugin
{
    public class PluginEntry : IPlugin
    {

        public PluginEntry()
        {
            Logger.IsLoggingEnabled = true;

            _requestResponder = new RequestResponder();
            _commandMapper = new CommandMapper();
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);
            _commandMapper.RegisterEventHandler(
                RegistryEventConstants.Get.RegistryEventMonitorName,
                RegistryEventConstants.Get.RegistryEventTriggerName,
                _requestResponder.HandleRegistryChange);

        }

        #region Public Methods

        public string HandleEvent(string eventXml)
        {
            return _pluginEntryWrapper.HandleEvent(eventXml);
        }

        public string HandleAppRequest(
            string contractRequestXml,
            Func<string, bool> responseFunction,
            WaitHandle cancelEvent)
        {

            string output = _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
            // The wrapper's output is sent to the callback when one is supplied and is also
            // returned. The callback's bool result is ignored.
            responseFunction?.Invoke(output);
            return output;
        }
        #endregion

        #region Private Fields

        private readonly RequestResponder _requestResponder;
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;

        #endregion

    }

    internal class RequestResponder
    {
        private readonly MultimodeDetectAgent objMultimodeAgent;
        public RequestResponder()
        {
            // One agent per responder; it reads the mode and its duration again on every event.
            objMultimodeAgent = new MultimodeDetectAgent();
        }

        public async Task<EventResponse> HandleRegistryChange(EventReaction eventDetails)
        {
            Constants.DbgWriteLine("Enter -> MultimodeDetectPlugin HandleRegistryChange()");
            Logger.Log(Logger.LogSeverity.Info, "Enter -> MultimodeDetectPlugin HandleRegistryChange()");
            // Task.FromResult wraps an already finished call, so the registry reads and the
            // telemetry logging run synchronously on the calling thread.
            return await Task.FromResult(objMultimodeAgent.CreateMultimodeUpdateResponce());

        }
    }
}
