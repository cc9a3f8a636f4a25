/*
 * Holds the settings passed to a server start: printer setup, SQL limits, the file-service root
 * and its change events, logging, environment and service addresses. It only stores values with
 * their defaults and does not check them.
 */
using System;
using System.Collections.Generic;

namespace TELVANEX.Server
{
    public class ServerStartParameter
    {
        public ServerStartParameter()
        {

        }

        /// <summary>
        /// Created empty with a private setter, so callers add entries to this dictionary instead
        /// of replacing it. Keys are compared with the default case-sensitive string comparer.
        /// </summary>
        public Dictionary<string, PrinterConfig> PrintersConfig { get; private set; } = new Dictionary<string, PrinterConfig>();
        public string CertificateOrganisationName { get; set; }
        public string InstallationName { get; set; }
        public string DefaultPrinter { get; set; }
        public bool ShouldLogRawMessages { get; set; } = false;
        public int SQLService_SqlTimeoutInMinutes { get; set; }
        public long SQLService_MaxRecords { get; set; }
        public bool SQLite_CreateIndexes { get; set; } = false;
        /// <summary>
        /// When this is null or empty, FileService.GetRootDirectory uses an fs_root folder under
        /// the server base directory instead.
        /// </summary>
        public string FileService_RootPath { get; set; } = null;
        public bool FileService_EnableEvent_Created { get; set; } = false;
        public bool FileService_EnableEvent_Changed { get; set; } = false;
        public bool FileService_EnableEvent_Renamed { get; set; } = false;
        public bool FileService_EnableEvent_Deleted { get; set; } = false;
        public string Environment { get; set; }
        public bool PrintLegacyMode { get; set; } = false;
        /// <summary>
        /// Optional addresses of the identity server, the management API and the table storage
        /// ("{0}" stands for the account name); null keeps the cloud's own.
        /// </summary>
        public string IdentityServerUrl { get; set; }
        public string MobiApiUrl { get; set; }
        public string TableStorageUrl { get; set; }
    }

    /// <summary>
    /// Per-printer settings. Every option except the name is nullable, so an entry can leave any of
    /// them unset.
    /// </summary>
    public class PrinterConfig
    {
        public string PrinterName { get; set; }
        public bool? PrintLegacyMode { get; set; }
        public Services.PageOrientation? PageOrientation { get; set; }
        public Services.PrintScaleMode? ScaleMode { get; set; }
        public int? ScalePercent { get; set; }
    }
}
