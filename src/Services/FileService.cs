/*
 * Exposes a folder on the server machine to WCF callers, who can upload one file, download one
 * file, list the files of one folder, or ping the service. Each file call resolves the root
 * through GetRootDirectory, turns forward slashes in the client path into backslashes, and
 * combines the path with the root. It then passes the result through EnsureInsideRootDirectory
 * before reading or writing anything under it. Any failure, validation included, is logged at
 * error level and rethrown as an ApplicationException that names the operation. A single instance
 * serves every call.
 */
using MobiSolutions.Logging;
using TELVANEX.Server;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using Logger = MobiSolutions.Logging.Logger;

namespace TELVANEX.Server.Services
{
    /// <summary>
    /// With Single instance mode and Multiple concurrency, WCF creates one FileService for all
    /// callers and lets their calls run in parallel, so any state added here must tolerate parallel
    /// access. MaxItemsInObjectGraph is raised so that long file lists stay within the serializer's
    /// item quota.
    /// </summary>
    [ServiceBehavior(
        Namespace = WcfHelper.SERVICE_NAMESPACE_GATEWAYSERVICES
        , InstanceContextMode = InstanceContextMode.Single
        , ConcurrencyMode = ConcurrencyMode.Multiple
        , MaxItemsInObjectGraph = int.MaxValue)]
    public class FileService : IFileService
    {
        #region Members

        public WcfServiceInstance WcfServiceInstance { get; set; }

        public FileService()
        {
        }

        #endregion

        public void SendFile(FileResponse fileResponse)
        {
            // Logs the request at Info level with Bytes replaced by a placeholder, so the file
            // content does not reach the log. A null request is logged without a body and then
            // rejected below.
            Logger.Log(OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Info, "Send file", Guid.NewGuid().ToString(), "FileService/SendFile", "FileService", "FileService", null, null, null, null, null, new StringBuilder(fileResponse != null ? new { fileResponse.FileName, fileResponse.Path, fileResponse.IsCompressed, Bytes = "*** Omitted***" }.SerializeObject_Json() : null), "application/json", "Body", WebOperationContext.Current));

            try
            {
                // These checks sit inside the try, so their messages also come back wrapped by the
                // catch below. Empty content is refused, so a zero-byte file cannot be written
                // through this call.
                if (fileResponse == null) throw new ApplicationException("Parameter FileResponse cannot be null");
                if (string.IsNullOrEmpty(fileResponse.FileName)) throw new ApplicationException("Parameter FileResponse.FileName cannot be empty");
                if (fileResponse.Bytes == null || fileResponse.Bytes.Length == 0) throw new ApplicationException("Parameter FileResponse.Bytes cannot be empty");

                var rootDirectory = GetRootDirectory();

                // A null Path writes straight into the root. For example, Path "in/2" becomes
                // "in\2" and resolves to the root's in\2 folder.
                var windowsPath = fileResponse.Path?.Replace('/', '\\');
                var subFolder = new DirectoryInfo(Path.Combine(rootDirectory.FullName, windowsPath ?? ""));
                // The folder is checked before Create, so a path such as ..\other is refused
                // before any folder outside the root is made.
                EnsureInsideRootDirectory(rootDirectory, subFolder.FullName);
                if (!subFolder.Exists)
                {
                    subFolder.Create();
                }

                // FileName is checked again after combining because it may contain separators
                // itself. Path.Combine also returns the second argument unchanged when it is
                // rooted, as with C:\x.txt, and the check then rejects that path.
                var filePath = Path.Combine(subFolder.FullName, fileResponse.FileName);
                EnsureInsideRootDirectory(rootDirectory, filePath);

                if (fileResponse.IsCompressed)
                {
                    // An existing file at this path is overwritten in either branch.
                    File.WriteAllBytes(filePath, CompressionUtil.Decompress(fileResponse.Bytes));
                }
                else
                {
                    File.WriteAllBytes(filePath, fileResponse.Bytes);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Error, "Send file failed", Guid.NewGuid().ToString(), "FileService/SendFile", "FileService", "FileService", null, null, null, null, ex, null, null, null, WebOperationContext.Current));
                // Only the inner message survives in the rethrown exception; its type and stack
                // trace go only to the error log above.
                throw new ApplicationException(string.Format("WCF Service Call (FileService.SendFile) failed: '{0}'", ex.Message));
            }
        }


        /// <summary>
        /// Returns the metadata of one file, and also its bytes when includeContent is true. A
        /// missing file throws "File does not exist", which is wrapped like any other failure
        /// instead of returning an empty response.
        /// </summary>
        public FileResponse GetFile(FileRequest fileRequest, bool includeContent)
        {
            var fileResponse = new FileResponse();

            Logger.Log(OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Trace, "Get file", Guid.NewGuid().ToString(), "FileService/GetFile", "FileService", "FileService", null, null, null, null, null, new StringBuilder(fileRequest!=null?fileRequest.SerializeObject_Json():null), "application/json", "Body", WebOperationContext.Current));

            try
            {
                if (fileRequest == null) throw new ApplicationException("Parameter FileRequest cannot be null");
                if (string.IsNullOrEmpty(fileRequest.FileName)) throw new ApplicationException("Parameter FileRequest.FileName cannot be empty");

                var rootDirectory = GetRootDirectory();

                var windowsPath = fileRequest.Path?.Replace('/', '\\');
                var subDirectory = new DirectoryInfo(Path.Combine(rootDirectory.FullName, windowsPath ?? ""));
                var filePath = Path.Combine(subDirectory.FullName, fileRequest.FileName);
                // Only the combined file path needs checking here, because no folder is created.
                // The response echoes the root-relative path, not the full disk path.
                EnsureInsideRootDirectory(rootDirectory, filePath);
                if (File.Exists(filePath))
                {
                    fileResponse = new FileResponse()
                    {
                        Path = windowsPath,
                        FileName = fileRequest.FileName
                    };

                    if (includeContent)
                    {
                        if (fileRequest.Compress)
                        {
                            fileResponse.Bytes = CompressionUtil.Compress(File.ReadAllBytes(filePath));
                            fileResponse.IsCompressed = true;
                        }
                        else
                        {
                            fileResponse.Bytes = File.ReadAllBytes(filePath);
                            fileResponse.IsCompressed = false;
                        }
                    }
                }
                else
                {
                    throw new ApplicationException("File does not exist");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Error, "Get file failed", Guid.NewGuid().ToString(), "FileService/GetFile", "FileService", "FileService", null, null, null, null, ex, null, null, null, WebOperationContext.Current));
                throw new ApplicationException(string.Format("WCF Service Call (FileService.GetFile) failed: '{0}'", ex.Message));
            }

            return fileResponse;
        }

        /// <summary>
        /// Lists files directly inside one folder, without subfolders, that match searchPattern; a
        /// null or empty pattern means *. Unlike GetFile, content is always compressed when
        /// includeContent is true.
        /// </summary>
        public List<FileResponse> GetFiles(string path, string searchPattern, bool includeContent)
        {
            // The path is normalised before logging, so the log and every response show
            // backslashes; "a/b" is reported as "a\b".
            path = path?.Replace('/', '\\');

            var result = new List<FileResponse>();

            Logger.Log(OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Trace, string.Format("Get files. path: '{0}', searchPattern: '{1}', includeContent: '{2}'", path, searchPattern, includeContent), Guid.NewGuid().ToString(), "FileService/GetFiles", "FileService", "FileService", null, null, null, null, null, null, null, null, WebOperationContext.Current));

            try
            {
                var rootDirectory = GetRootDirectory();

                var subDirectory = new DirectoryInfo(Path.Combine(rootDirectory.FullName, path ?? ""));
                EnsureInsideRootDirectory(rootDirectory, subDirectory.FullName);

                // A missing folder makes DirectoryInfo.GetFiles throw DirectoryNotFoundException,
                // which the catch below wraps. An empty folder returns an empty list.
                var filePaths = subDirectory.GetFiles(string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern, SearchOption.TopDirectoryOnly);

                foreach (var filePath in filePaths)
                {
                    // Each match is checked again before it is read. A file that fails the check
                    // aborts the whole listing instead of being skipped.
                    EnsureInsideRootDirectory(rootDirectory, filePath.FullName);

                    var fileResponse = new FileResponse()
                    {
                        Path = path,
                        FileName = filePath.Name
                    };

                    if (includeContent)
                    {
                        fileResponse.Bytes = CompressionUtil.Compress(File.ReadAllBytes(filePath.FullName));
                        fileResponse.IsCompressed = true;
                    }

                    result.Add(fileResponse);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Error, "Get files failed", Guid.NewGuid().ToString(), "FileService/GetFiles", "FileService", "FileService", null, null, null, null, ex, null, null, null, WebOperationContext.Current));
                throw new ApplicationException(string.Format("WCF Service Call (FileService.GetFiles) failed: '{0}'", ex.Message));
            }

            return result;
        }

        /// <summary>
        /// Resolves both paths with GetFullPath, which removes .. segments, gives each exactly one
        /// trailing separator, and compares them as prefixes ignoring case. This lets the root
        /// itself pass while a sibling folder that shares its prefix fails. With root C:\fs_root,
        /// C:\fs_root\a becomes C:\fs_root\a\ and passes, while C:\fs_root2 becomes C:\fs_root2\
        /// and fails.
        /// </summary>
        private static void EnsureInsideRootDirectory(DirectoryInfo rootDirectory, string path)
        {
            var rootPath = rootDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException("Path must be located inside the root folder");
            }
        }

        /// <summary>
        /// Resolved again on every call from the start parameters held by GatewayServer.Instance,
        /// and the folder is created when it is missing. A null or empty FileService_RootPath
        /// selects fs_root under the server base directory.
        /// </summary>
        public static DirectoryInfo GetRootDirectory()
        {
            DirectoryInfo rootDirectory;

            if (string.IsNullOrEmpty(GatewayServer.Instance.ServerStartupParameter.FileService_RootPath))
            {
                rootDirectory = new DirectoryInfo(Path.Combine(GatewayServer.Instance.ServerBaseDirectory, "fs_root"));
            }
            else
            {
                rootDirectory = new DirectoryInfo(GatewayServer.Instance.ServerStartupParameter.FileService_RootPath);
            }

            if (!rootDirectory.Exists)
            {
                rootDirectory.Create();
            }

            return rootDirectory;
        }

        /// <summary>
        /// Runs outside any try block, unlike the file operations, and fills the result from the
        /// running server instance with the current UTC time.
        /// </summary>
        public ServicePingResult Ping()
        {
            Logger.Log(OperationContext.Current.CreateMobiLogEventInfo(LogLevel.Trace, "Ping request sent", Guid.NewGuid().ToString(), "FileService/Ping", "FileService", "FileService", null, null, null, null, null, null, null, null, WebOperationContext.Current));

            return new ServicePingResult()
            {
                MachineName = GatewayServer.Instance.MachineName,
                Time = DateTime.UtcNow,
                Version = GatewayServer.APPLICATION_VERSION,
                ENVIRONMENT = GatewayServer.Instance.ENVIRONMENT,
                InstallationName = GatewayServer.Instance.InstallationName
            };
        }
    }
}
