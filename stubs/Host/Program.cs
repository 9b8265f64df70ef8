// Console stand-in for the maker's process plug-in host program: it loads the DTM host plug-in
// (DtmProcessPluginExtension) for the host id on its command line, records the UI controls it is
// handed, and unloads the plug-in when its standard input ends.
using System;
using System.Collections.Generic;
using Fdt1DtmHost;
using Welbetor.Utility.ProcessPluginExtension;

namespace ProcessPluginHost
{
    internal class UiPluginHandler : IUiPluginHandler
    {
        private readonly Dictionary<Guid, object> controls = new Dictionary<Guid, object>();

        public void SetUserControl(Guid uiPluginId, object control)
        {
            lock (controls)
            {
                controls[uiPluginId] = control;
            }
            Console.WriteLine("UI plug-in {0} shows control {1}", uiPluginId, control);
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono ProcessPluginHost.exe <hostId>");
                return 2;
            }
            var plugin = new DtmProcessPluginExtension();
            plugin.Initialize(new UiPluginHandler(), args[0]);
            Console.WriteLine("Fdt1DtmHost is up at net.pipe://localhost/{0}/", args[0]);
            while (Console.In.ReadLine() != null)
            {
            }
            plugin.Uninitialize();
            Console.WriteLine("Fdt1DtmHost stopped");
            return 0;
        }
    }
}
