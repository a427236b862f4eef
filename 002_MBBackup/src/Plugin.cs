/*
 * Declares the backup plug-in's name, description and fixed id. Its constructor records the
 * instance in the static Instance property, which other code reads. Logger is a static slot that
 * is set from outside the plug-in.
 */
using System;
using MBBackup.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;

namespace MBBackup
{
    /// <summary>
    /// The backup and restore plug-in. The host creates it before the entry point, which sets
    /// Logger.
    /// </summary>
    public class Plugin : BasePlugin<PluginConfiguration>
    {
        private Guid _id = new Guid("A5B2C7D1-3E4F-4A6B-9C8D-0E1F2A3B4C5D");

        public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
            : base(applicationPaths, xmlSerializer)
        {
            // Each construction overwrites Instance, so the plug-in created last is the one that
            // all readers see.
            Instance = this;
        }

        public static Plugin Instance { get; private set; }

        public static ILogger Logger { get; set; }

        public override string Name => "MBBackup";

        public override string Description => "Backup and restore of the server's settings, metadata and user data";

        public override Guid Id => _id;
    }
}
