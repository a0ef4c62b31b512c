/*
 * Plain data classes that the launcher binds to its UI: news entries, entries in a version list,
 * and the files a remote profile lists. One LauncherVersionItem carries the properties for several
 * kinds of entry, such as a client build, an OptiFine build or a remote profile, marked by boolean
 * flags, and only the matching group is meaningful. Its two brush properties are derived from
 * IsInstalled, so entries that are not installed are drawn in grey tones. ToString returns
 * DisplayName, which is the text a list control shows for an item when no template is set.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using GarleRen.Coordinator.Protocol;

namespace AllaRo
{
    public class NewsItem
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string ArticleUrl { get; set; }
        public string Category { get; set; }
        public System.DateTime PublishedAt { get; set; }

        public NewsItem()
        { }
    }
    public class LauncherVersionItem
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Type { get; set; }

        public string TypeLabel { get; set; }

        public string SecondaryText { get; set; }

        public string Url { get; set; }

        public bool IsGarleRenClient { get; set; }

        public bool IsOptiFine { get; set; }

        public string BaseVersionId { get; set; }

        public string OptiFineFileName { get; set; }

        public string OptiFineDownloadPageUrl { get; set; }

        public bool IsRemoteProfile { get; set; }

        public string RemoteProfileSourceUrl { get; set; }

        public string RemoteProfileJsonUrl { get; set; }

        public string RemoteProfileGameDirectory { get; set; }

        /// <summary>
        /// Starts as null, so code reading the mods of a profile must allow for no list.
        /// </summary>
        public List<RemoteProfileFile> RemoteMods { get; set; }

        public bool IsInstalled { get; set; }

        /// <summary>
        /// Computed on each read; the class raises no change notifications, so a binding shows a
        /// new colour only after IsInstalled changes and the binding is refreshed.
        /// </summary>
        public System.Windows.Media.Brush PrimaryForeground
        {
            get
            {
                if (!IsInstalled)
                {
                    // Not installed: opaque grey. A new brush is created on every read.
                    return new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(150, 156, 170));
                }

                return System.Windows.Media.Brushes.White;
            }
        }

        public System.Windows.Media.Brush SecondaryForeground
        {
            get
            {
                if (!IsInstalled)
                {
                    return new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(118, 124, 138));
                }

                // Installed: white at alpha 158 of 255, about 62% opacity, so it is dimmer than
                // the primary text.
                return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(158, 255, 255, 255));
            }
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public class RemoteProfileFile
    {
        public string Url { get; set; }

        public string Sha1 { get; set; }

        public string Sha256 { get; set; }

        public long Size { get; set; }

        public string FileName { get; set; }
    }
}
