/*
 * Registers the plugin with the host under a fixed Id, name and description. It serves two
 * embedded web pages, an HTML page and its script. It builds a translation list from the
 * assembly's embedded resources and serves a PNG thumbnail read from the assembly. Every resource
 * path is built from the class's namespace, so resources must be embedded under that namespace.
 */
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Drawing;
using System;
using System.Collections.Generic;
using System.IO;
using MediaBrowser.Model.Plugins;
using System.Linq;

namespace GarneVio
{
    public class GarneVioPlugin : BasePlugin, IHasWebPages, IHasThumbImage, IHasTranslations
    {
        private Guid _id = new Guid("C8165D38-EC3D-46E8-B9EB-74FE79DFBADB");
        public override string Name => "GarneVio";
        public override string Description => "GarneVio";
        public override Guid Id => _id;

        public IEnumerable<PluginPageInfo> GetPages()
        {
            return new List<PluginPageInfo>
            {
                new PluginPageInfo
                {
                    // This page name must match the "garnevio" name used for SetupUrl in
                    // Gracenote.
                    Name = "garnevio",
                    EmbeddedResourcePath = GetType().Namespace + ".web.garnevio.html",
                    IsMainConfigPage = false
                },
                new PluginPageInfo
                {
                    Name = "garneviojs",
                    EmbeddedResourcePath = GetType().Namespace + ".web.garnevio.js"
                }
            };
        }

        public TranslationInfo[] GetTranslations()
        {
            var basePath = GetType().Namespace + ".strings.";

            // Each resource under the strings prefix becomes one translation, matched
            // case-insensitively, whose locale is the rest of the name without extension; for
            // example GarneVio.strings.de.json gives locale de.
            return GetType().Assembly
                .GetManifestResourceNames()
                .Where(i => i.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                .Select(i => new TranslationInfo
                {
                    Locale = Path.GetFileNameWithoutExtension(i.Substring(basePath.Length)),
                    EmbeddedResourcePath = i
                })
                .ToArray();
        }

        public Stream GetThumbImage()
        {
            var type = GetType();
            // Returns what GetManifestResourceStream returns, which is null when no thumb.png
            // resource is embedded under the namespace.
            return type.Assembly.GetManifestResourceStream(type.Namespace + ".thumb.png");
        }

        public ImageFormat ThumbImageFormat => ImageFormat.Png;
    }
}
