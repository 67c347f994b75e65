/* The version of the running program, read from its assembly. */
using System;
using System.Reflection;
using Services.Interfaces;

namespace FennoLin.Utils
{
    public class VersionUtils
    {
        private readonly ILog _logger;

        public VersionUtils(ILog logger)
        {
            _logger = logger;
        }

        public Version getCurrentVersion()
        {
            try
            {
                return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            }
            catch (Exception e)
            {
                _logger?.Error("[VersionUtils] current version", e);
                return null;
            }
        }
    }
}
