// Does the plug-in host's part and no more: creates the plug-in, hands it one registry-change
// event and one app request, and prints what comes back.
using System;
using Evritra.Modern.CoreTypes.Events.Registry;

namespace Evritra.Modern.Plugins.MultimodeDetectPlugin.Example
{
    public static class Program
    {
        public static void Main()
        {
            PluginEntry objPlugin = new PluginEntry();
            string szEventXml = "<Event><Monitor>" + RegistryEventConstants.Get.RegistryEventMonitorName + "</Monitor><Trigger>"
                + RegistryEventConstants.Get.RegistryEventTriggerName + "</Trigger></Event>";
            Console.WriteLine("Event answer: " + objPlugin.HandleEvent(szEventXml));
            string szReturned = objPlugin.HandleAppRequest("<Request><Contract>Evritra.Multimode.GetMode</Contract></Request>",
                szResponse => { Console.WriteLine("Request answer through the callback: " + szResponse); return true; }, null);
            Console.WriteLine("Request answer returned: " + szReturned);
        }
    }
}
