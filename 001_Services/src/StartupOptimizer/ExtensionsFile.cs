/* Changes one entry of a browser's JSON extension list (Chromium preferences, Firefox's
   extensions.json) in place: the file is read, the entry found and changed, and written back. */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.Interfaces;
using Services.Models;

namespace Services.StartupOptimizer
{
    internal static class ExtensionsFile
    {
        public static void Edit(ILog logger, StartupItem item, Func<JObject, JObject> find, Action<JObject> change)
        {
            try
            {
                var root = JObject.Parse(File.ReadAllText(item.Path));
                var entry = find(root);
                if (entry == null) return;
                change(entry);
                File.WriteAllText(item.Path, root.ToString(Formatting.None));
            }
            catch (Exception e)
            {
                logger?.Error("Changing extension " + item.Name + " in " + item.Path, e);
            }
        }
    }
}
