/*
 * Synchronizes one locally stored study with its server and reports a running percentage to a UI
 * bridge. Run chooses a path. It stops early when the study is open or the device is offline. When
 * the project is being deleted or the server no longer has the study, it uploads backups and
 * removes the study. Otherwise it downloads changed study files, applies respondent deletions
 * ordered by the server and uploads respondent data. Every upload follows one scheme: the 100-byte
 * SQLite header is split off, and the rest is gzipped and sent in encoded chunks that resume at an
 * offset the server gives. The cached project password and the cumulative progress value are
 * instance state that all the helpers share, and Run sets both at its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CAPIDesktop.Extensions;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Utils;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Text;


namespace CAPIDesktop.Tasks
{
    [ExcludeFromCodeCoverage]
    public class SyncStudyTask : CapiTask
    {
        /// <summary>
        /// Largest number of gzip bytes read into one upload request before encoding; the last
        /// chunk of a file may be shorter.
        /// </summary>
        private const int ClientMaxUploadSize = 524288; // One-half megabyte
        /// <summary>
        /// Size of the SQLite file header, which PrepareSqliteForUpload reads and encodes
        /// separately and leaves out of the compressed data.
        /// </summary>
        private const int SQLiteHeaderLength = 100;
        /// <summary>
        /// Waited after the last progress update and before the final "ready" or "deleted" status
        /// is sent.
        /// </summary>
        static readonly TimeSpan _delayToSeeEndingProgress = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Progress shares. Loaded study with changed files: 10 list + 30 download + 25 info pull +
        /// 25 upload + 10 monitor = 100. Loaded with nothing to download: 10 + 40 + 40 + 10. New
        /// study: 10 + 90. Deleting with the study on the server: 10 + 40 upload + 10 monitor + 40
        /// backup. Removed otherwise: 10 + 90.
        /// </summary>
        private const int ListFilesProgress = 10;
        private const int DeleteMainProgress = 40;
        private const int MonitorProgress = 10;
        private const int OnlyBackupProgress = 90;
        private const int DownloadFilesProgress = 30;
        private const int StudyIsLoadedSmallProgress = 25;
        private const int StudyIsLoadedLargeProgress = 40;
        private const int OnlyDownloadFilesProgress = 90;


        private readonly ICapiDal _capiDal;
        private readonly IStudyDal _studyDal;
        private readonly IContext _context;
        private readonly IRestHandler _restHandler;
        private readonly ITextEncoder _textEncoder;
        /// <summary>
        /// Project password, copied in Run once the project is loaded and placed in every server
        /// request the helpers build, so the helpers only work after that point.
        /// </summary>
        private string _password;
        /// <summary>
        /// Cumulative percent sent by SetUpdatingProgress. It is reset to 0 at the start of each
        /// Run and afterwards only grows, apart from the jump straight to 100.
        /// </summary>
        private double _progressValue;

        public SyncStudyTask(ICapiDal capiDal, IStudyDal studyDal, IContext context, IRestHandler restHandler, ITextEncoder textEncoder,
            ICapiBridge capiBridge) : base(capiBridge)
        {
            _capiDal = capiDal;
            _studyDal = studyDal;
            _context = context;
            _restHandler = restHandler;
            _textEncoder = textEncoder;
        }

        /// <summary>
        /// Id of the study to sync. Run uses it to load the study, and the helpers use it in log
        /// messages.
        /// </summary>
        public string StudyId { get; set; }

        /// <summary>
        /// Each normal return ends with one final message on CallbackKey: "ready", "deleted" or an
        /// error text. Exceptions thrown by the helpers propagate out of Run.
        /// </summary>
        protected override async Task Run()
        {
            _progressValue = 0;
            var study = await _capiDal.GetStudyAsync(StudyId, _context).ConfigureAwait(false);
            // A study that is currently running is not synced, so its files and database stay
            // untouched while it is in use, and the client just gets "ready".
            if (_context.RunningStudy?.Id == StudyId)
            {
                CapiTrace.WriteInfo($"Skip syncing StudyId: {StudyId} - {study.StudyName} because the survey is in progress.");
                capiBridge.SendValue(CallbackKey, new StatusResult { Status = "ready" });
                return;
            }

            CapiTrace.WriteInfo($"Syncing StudyId: {StudyId} - {study.StudyName}.");

            var studyIsLoaded = _studyDal.StudyIsLoaded(study);

            // Only a true result counts as online. Offline, an already loaded study can still be
            // used and reports "ready"; a study with nothing local cannot, so an error is sent
            // instead.
            if (_context.CanConnectToNetwork() != true)
            {
                if (studyIsLoaded)
                {
                    capiBridge.SendValue(CallbackKey, new StatusResult { Status = "ready" });
                    return;
                }
                capiBridge.SendError(CallbackKey, "An internet connection was lost. Please connect to the internet and try syncing again.");
                return;
            }

            // The project supplies the password and the link that give the server URL for every
            // call in this run.
            var project = await _capiDal.GetProjectAsync(study.ProjectLink).ConfigureAwait(false);
            _password = project.Password;
            var capiUrl = _context.GetCapiUrl(project.LinkUri);
            // The list-files answer says whether the server still has the study and which files it
            // holds, with their checksums and sizes; every later branch depends on it.
            var serverFilesCheckApiRequest = new StudyListFilesApiRequest
            {
                DeviceId = _context.Settings.DeviceId,
                DeviceOS = _context.OSName,
                StudyName = study.StudyName,
                StudyPath = study.StudyServerPath,
                Password = project.Password
            };
            var studyFilesResponse =
                await _restHandler.PostApiCall<StudyListFilesApiRequest, StudyListFilesApiResponse>(capiUrl, serverFilesCheckApiRequest).ConfigureAwait(false);
            _progressValue += ListFilesProgress;  // Up until now, the list files call is the only progress we've made, so let the client know. Then future updates are based on the percent complete for the steps we've done.
            SetUpdatingProgress();


            // For a project marked for deletion, respondents are sent first if the server still
            // has the study, then the whole database is backed up and the study removed locally.
            // The backup share drops from 90 to 40 when the send step already used 50 (40 plus 10
            // for monitoring).
            if (project.Deleting)
            {
                var studyBackupPercentToUse = OnlyBackupProgress;
                if (studyFilesResponse?.Exists == true)
                {
                    await SendRespondents(study, capiUrl, DeleteMainProgress).ConfigureAwait(false);
                    studyBackupPercentToUse = DeleteMainProgress;
                }
                await BackupStudy(study, capiUrl, studyBackupPercentToUse).ConfigureAwait(false);
                await RemoveStudy(study).ConfigureAwait(false);

                // When this was the project's last study, the project record is deleted too and
                // the projects page is reinitialized through a script.
                if (await _capiDal.GetStudyCountForProjectLink(project.Link) == 0)
                {
                    await _capiDal.DeleteProjectAsync(project.Link).ConfigureAwait(false);
                    // Refresh the page here
                    capiBridge.ExecuteScript("InitializeProjectsPage();");
                }

                await Task.Delay(_delayToSeeEndingProgress);
                capiBridge.SendValue(CallbackKey, new StatusResult { Status = "deleted" });
                return;
            }

            // The server no longer lists this study, so it is backed up with the full 90 share,
            // removed locally and reported as "deleted".
            if (!studyFilesResponse.Exists)
            {
                await BackupStudy(study, capiUrl, OnlyBackupProgress).ConfigureAwait(false);
                await RemoveStudy(study).ConfigureAwait(false);

                await Task.Delay(_delayToSeeEndingProgress);
                capiBridge.SendValue(CallbackKey, new StatusResult { Status = "deleted" });
                return;
            }

            // Download the study. If the study is already loaded, the download takes a smaller share of the progress bar.
            var downloadFilesToUse = studyIsLoaded ? DownloadFilesProgress : OnlyDownloadFilesProgress;

            // If files were downloaded, the respondent steps get a smaller share of the progress bar.
            var loadedPercentToUse = StudyIsLoadedLargeProgress;

            // Set true only when DownloadStudy actually fetched files. It then cuts the info-pull
            // and send shares from 40 to 25 each, which leaves room for the 30 download share.
            var fileChanged = false;
            // With an empty server file list, DownloadStudy, and with it apply_changes, is skipped
            // entirely.
            if (studyFilesResponse.StudyFiles.Any())
            {
                CapiTrace.WriteInfo($"{(studyIsLoaded ? "Updating" : "Downloading")} study id {StudyId} - {study.StudyName}.");
                fileChanged = await DownloadStudy(studyFilesResponse.StudyFiles, study, capiUrl, downloadFilesToUse, studyIsLoaded).ConfigureAwait(false);
                if (fileChanged)
                {
                    loadedPercentToUse = StudyIsLoadedSmallProgress;
                }
            }

            // The info pull runs before SendRespondents, so any respondents it removes are gone
            // before SendRespondents copies the database.
            if (studyIsLoaded)
            {
                await StudyInfoTablePull(study, capiUrl, loadedPercentToUse).ConfigureAwait(false);
                await SendRespondents(study, capiUrl, loadedPercentToUse).ConfigureAwait(false);
            }
            else
            {
                // If we haven't made a new database and there were no files that changed on the server that we downloaded,
                // the client must have all needed files already. We'll set them to 100% total progress and let them attempt to sync.
                if (!fileChanged)
                {
                    _progressValue = 100;
                    SetUpdatingProgress();
                }
            }

            // The sync time, in Unix seconds, is stored only on the paths that keep the study.
            study.LastSync = DateTimeOffset.Now.ToUnixTimeSeconds();
            await _capiDal.SaveStudyAsync(study).ConfigureAwait(false);
    
            await Task.Delay(_delayToSeeEndingProgress);
            capiBridge.SendValue(CallbackKey, new StatusResult { Status = "ready" });
        }

        /// <summary>
        /// Uploads the study's respondent data through a cache copy of the database. The server
        /// lists respondents; for each one whose number and end timestamp give a count of zero in
        /// the copy, that respondent is removed from the copy. If the copy then has no respondents,
        /// the whole share plus MonitorProgress is added without uploading. Otherwise excess tables
        /// are dropped, and the copy is compressed, uploaded in chunks and polled until the server
        /// reports it finished. Nothing is added when the study isn't loaded.
        /// </summary>
        private async Task SendRespondents(Study study, string url, int progressPercentToUse)
        {
            CapiTrace.WriteInfo($"Sending respondents for study Id {StudyId} - {study.StudyName}.");
            if (!_studyDal.StudyIsLoaded(study))
            {
                return;
            }

            // Create a backup of a copy of the database to remain unaffected by the survey as we iterate over it and it changes over the course of the sync.
            var statusRequest = new StudyRespondentCheckApiRequest
            {
                DeviceId = _context.Settings.DeviceId,
                DeviceOS = _context.OSName,
                Password = _password,
                StudyName = study.StudyName,
                StudyPath = study.StudyServerPath
            };
            var response = await _restHandler.PostApiCall<StudyRespondentCheckApiRequest, StudyRespondentCheckApiResponse>(url, statusRequest)
                    .ConfigureAwait(false);

            var dbFile = Path.Combine(study.LocalPath, "admin", $"{study.StudyName}.sqlite");
            var backupDbFile = Path.Combine(_context.PathsProvider.CacheDirectory, $"{study.StudyName}.sqlite");
            // Overwrites any earlier copy in the cache. StudyInfoTablePull uses the same path, and
            // Run calls the two one after the other, each deleting its copy in a finally block.
            File.Copy(dbFile, backupDbFile, true);
            try
            {
                // Counted from the copy (true argument) and passed to every removal below.
                var numDataTables = await _studyDal.GetNumberOfDataTables(study, true).ConfigureAwait(false);

                foreach (var respondent in response.Respondents)
                {
                    if (await _studyDal.GetRespondentCountByRespondentNumberAndTimestampUsingBackup(study, respondent.RespondentNumber, respondent.EndTimestamp).ConfigureAwait(false) == 0)
                    {
                        await _studyDal.RemoveRespondentUsingBackup(study, respondent.RespondentNumber,
                                numDataTables).ConfigureAwait(false);
                    }
                }
                // Checked on the copy after the removals above.
                var hasRespondents = await _studyDal.HasRespondents(study, true).ConfigureAwait(false);
                if (!hasRespondents)
                {
                    // No upload happens here, so both the upload share and the monitor share are
                    // added at once, which keeps the total equal to that of the upload path.
                    _progressValue += progressPercentToUse + MonitorProgress;
                    SetUpdatingProgress();
                    return;
                }
                
                // Drop any excess tables from the backup before uploading it.
                await _studyDal.DropExcessTablesFromBackup(study).ConfigureAwait(false);
       
                // The gzip file sits beside the copy in the cache; UploadCompressedSqlite deletes
                // it whether the upload succeeds or fails.
                var gzipPath = backupDbFile + ".gz";
                var zippedInfo = PrepareSqliteForUpload(backupDbFile, gzipPath);
                var monitorId = await UploadCompressedSqlite(study, url, zippedInfo, progressPercentToUse).ConfigureAwait(false);
                // Waits for the server to finish processing before progress moves on.
                await MonitorUntilComplete(study, monitorId, url).ConfigureAwait(false);

                _progressValue += MonitorProgress;
                SetUpdatingProgress();
            }
            finally
            {
                // Runs on every exit, including the early return when there are no respondents.
                File.Delete(backupDbFile);
            }
        }

        /// <summary>
        /// Brings the local study folder in line with the server and finishes installation.
        /// DetermineFilesToDownload picks new or changed files and deletes local extras. The picked
        /// files are requested in one call and read one after another from a single response
        /// stream, each adding progressPercentToUse divided by the file count; for example, 90 over
        /// 4 files gives 22.5 each. Any failed file causes a throw once every file has been
        /// processed. Returns true only when files were fetched. The local apply_changes step runs
        /// afterwards whenever the study is flagged.
        /// </summary>
        private async Task<bool> DownloadStudy(IEnumerable<StudyFile> studyFiles, Study study, string url, int progressPercentToUse, bool studyIsLoaded)
        {
            var filesDownloaded = false;

            // DetermineFilesToDownload enumerates this folder and the enumeration needs it to
            // exist, so it is created first; this does nothing if the folder is already there.
            Directory.CreateDirectory(study.LocalPath);

            var filesToDownload = DetermineFilesToDownload(studyFiles, study);
            if (filesToDownload.Any())
            {
                var chunkPercentToUse = progressPercentToUse / (double)filesToDownload.Count();
                var serverWorkspaceRequest = new DownloadStudyApiRequest
                {
                    DeviceId = _context.Settings.DeviceId,
                    DeviceOS = _context.OSName,
                    Password = _password,
                    StudyFiles = filesToDownload.Select(s => s.Name),
                    StudyName = study.StudyName,
                    StudyPath = study.StudyServerPath
                };
                bool someFilesFailed = false;
                // The response holds the files in the same order as the names sent, so the loop
                // walks filesToDownload in that order and each DownloadFile call reads that file's
                // frame from the shared stream.
                using (var serverFileStream = await _restHandler.PostDownloadCall<DownloadStudyApiRequest>(url, serverWorkspaceRequest).ConfigureAwait(false))
                {
                    foreach (var file in filesToDownload)
                    {
                        if (!await DownloadFile(file, study, serverFileStream.Stream).ConfigureAwait(false))
                        {
                            someFilesFailed = true;
                        }

                        _progressValue += chunkPercentToUse;
                        SetUpdatingProgress();
                    }
                }

                // Thrown only after all files were tried, so the progress bar still counts every
                // file and the good files stay in place.
                if (someFilesFailed)
                {
                    throw new InvalidOperationException(
                        "Some of the files could not be downloaded. This study cannot be launched until all study files are downloaded. The missing files will be downloaded next time the device syncs.");
                }

                filesDownloaded = true;
                // The flag is saved right away, before apply_changes runs.
                study.ShouldApplyChanges = true;
                await _capiDal.SaveStudyAsync(study).ConfigureAwait(false);
            }

            await _studyDal.RefreshStudyVersionAndCredentialsAsync(study).ConfigureAwait(false);

            // This is a newly downloaded study. The setter may not have gotten called if all the files were there.
            if (!studyIsLoaded && !study.ShouldApplyChanges)
            {
                study.ShouldApplyChanges = true;
            }

            // If we have changes and this study has a local path, let's finish up the installation -apply_changes and assigning a device id.
            await _capiDal.SaveStudyAsync(study).ConfigureAwait(false);

            if (study.ShouldApplyChanges)
            {
                // Form fields for the local admin API; "hid_api" selects the action.
                var fragmentBody = new Dictionary<string, string> { { "studyname", study.StudyName }, 
                    { "username", study.AdminUsername }, { "password", study.AdminPassword },
                    { "hid_api", "apply_changes" } };
                var applyChangesResponse = await _restHandler.PostLocalApiCall<ApplyChangesApiResponse>(study.LocalAdminLink, fragmentBody).ConfigureAwait(false);
                
                // A non-empty PasswordOffset switches the action to add_passwords. The call then
                // repeats, each time sending the last offset returned, until the offset comes back
                // empty.
                if (!string.IsNullOrEmpty(applyChangesResponse.PasswordOffset))
                {
                    fragmentBody["hid_api"] = "add_passwords";
                }

                while (!string.IsNullOrEmpty(applyChangesResponse.PasswordOffset))
                {
                    fragmentBody["password_offset"] = applyChangesResponse.PasswordOffset;
                    applyChangesResponse = await _restHandler.PostLocalApiCall<ApplyChangesApiResponse>(study.LocalAdminLink, fragmentBody).ConfigureAwait(false);
                }

                // Cleared and saved only after the local calls have returned; the device id is
                // then written into the study.
                study.ShouldApplyChanges = false;
                await _capiDal.SaveStudyAsync(study).ConfigureAwait(false);
                await _studyDal.SetStudyDeviceId(study, _context.Settings.DeviceId).ConfigureAwait(false);
            }

            return filesDownloaded;
        }

        /// <summary>
        /// Returns the server files that are missing locally, or whose local SHA-256 run through
        /// the text encoder differs from the server checksum. Also deletes every local file that no
        /// server name matched. Files ending in the config, SQLite, qst, error-log or access
        /// suffixes are left out of the comparison, so they are never deleted here. When no other
        /// local files exist, all server files are returned as they are and nothing is hashed.
        /// </summary>
        private IEnumerable<StudyFile> DetermineFilesToDownload(IEnumerable<StudyFile> serverFiles, Study study)
        {
            // Get list of local files
            var localFiles = Directory
                .EnumerateFiles(study.LocalPath, "*", SearchOption.AllDirectories)
                .Where(l => !l.EndsWith(UtilConstants.ConfigFileSuffix) && !l.EndsWith(UtilConstants.SQLiteFileSuffix) && !l.EndsWith(UtilConstants.QstFileSuffix) && !l.EndsWith(UtilConstants.ErrorLogfileSuffix) && !l.EndsWith(UtilConstants.AccessFileSuffix))
                .ToList();
            if (localFiles.Count == 0)
            {
                return serverFiles;
            }
            
            // Determine what files we need (files that don't exist or whose checksums don't match)
            var filesToDownload = new List<StudyFile>();
            using (var sha256 = SHA256.Create())
            {
                foreach (var serverFile in serverFiles)
                {
                    // Server names use '/' and may begin with one; "/admin/page.html", for
                    // example, becomes admin, separator, page.html under LocalPath.
                    var localRelativePath = serverFile.Name.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                    var localAbsolutePath = Path.Combine(study.LocalPath, localRelativePath);
                    if (!File.Exists(localAbsolutePath))
                    {
                        filesToDownload.Add(serverFile);
                    }
                    else
                    {
                        using (var fs = File.OpenRead(localAbsolutePath))
                        {
                            // One SHA256 instance serves every file; each ComputeHash call starts
                            // a fresh hash.
                            byte[] checksumBytes = sha256.ComputeHash(fs);
                            if (_textEncoder.Encode(checksumBytes) != serverFile.Checksum)
                            {
                                filesToDownload.Add(serverFile);
                            }
                        }
                        // Every local file that a server name matched is crossed off, whether or
                        // not it needs downloading, so only unmatched files are left for deletion.
                        localFiles.Remove(localAbsolutePath);
                    }
                }
            }

            // Determine which local files don't exist on the server (files that weren't iterated over in the above loop
            // because they aren't on the server) and delete them
            foreach (var localFile in localFiles)
            {
                File.Delete(localFile);
            }
            return filesToDownload;
        }

        /// <summary>
        /// Reads one file's frame from the shared response stream: a big-endian 64-bit length, then
        /// that many gzip bytes, which go to a cache file. The data is unzipped into a second cache
        /// file and checked against the server's size and checksum. Only then is it moved into the
        /// study folder, replacing any old copy. On failure it returns false rather than throwing,
        /// and both cache files are deleted on every exit.
        /// </summary>
        private async Task<bool> DownloadFile(StudyFile serverFile, Study study, Stream serverFileStream)
        {
            CapiTrace.WriteInfo($"Beginning download of file {serverFile.Name}.");
            var localRelativePath = serverFile.Name.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            // The cache name flattens the relative path, so admin/x.js becomes admin_x.js and
            // every file lands directly in the cache directory.
            var cacheFilePath = Path.Combine(_context.PathsProvider.CacheDirectory, localRelativePath.Replace(Path.DirectorySeparatorChar, '_'));
            var cacheGzipFilePath = cacheFilePath + ".gz";
            var destinationFilePath = Path.Combine(study.LocalPath, localRelativePath);

            try
            {
                var fileSize = await serverFileStream.ReadInt64Async(streamIsLittleEndian: false).ConfigureAwait(false);
                CapiTrace.WriteInfo($"Server file {serverFile.Name} length is {fileSize}.");
                // A zero length means no data follows for this file, so nothing more is read and
                // the file counts as failed.
                if (fileSize == 0)
                {
                    CapiTrace.WriteWarning($"Server returned 0 bytes for file {serverFile.Name}. Moving on.");
                    return false;
                }

                await serverFileStream.BufferedReadToFileAsync(fileSize, cacheGzipFilePath).ConfigureAwait(false);
                using (var zippedFileStream = File.OpenRead(cacheGzipFilePath))
                using (var unzippedFileStream = File.Create(cacheFilePath))
                using (var zipper = new GZipStream(zippedFileStream, CompressionMode.Decompress))
                {
                    await zipper.CopyToAsync(unzippedFileStream).ConfigureAwait(false);
                    // Compared after the full copy while the unzipped file is still open; a
                    // mismatch discards the file before any hashing.
                    if (unzippedFileStream.Length != serverFile.Size)
                    {
                        CapiTrace.WriteWarning($"Server file {serverFile.Name} has a length of {serverFile.Size} but the unzipped file {cacheFilePath} has a length of {unzippedFileStream.Length}. Discarding file.");
                        return false;
                    }
                }

                using (var sha256 = SHA256.Create())
                using (var fileStream = File.OpenRead(cacheFilePath))
                {
                    byte[] checksumBytes = sha256.ComputeHash(fileStream);
                    var checksum = _textEncoder.Encode(checksumBytes);
                    if (checksum != serverFile.Checksum)
                    {
                        CapiTrace.WriteWarning($"Server file {serverFile.Name} checksum {serverFile.Checksum} did not match the local file {cacheFilePath} checksum {checksum}. Discarding file.");
                        return false;
                    }
                }
                // File.Move fails if the target exists, so the old file is deleted first, and the
                // parent folder is created for files in new subfolders.
                if (File.Exists(destinationFilePath))
                {
                    File.Delete(destinationFilePath);
                }
                Directory.CreateDirectory(new FileInfo(destinationFilePath).DirectoryName);
                File.Move(cacheFilePath, destinationFilePath);
                CapiTrace.WriteInfo($"File {serverFile.Name} downloaded successfully.");
                return true;
            }
            catch (Exception e)
            {
                // Any I/O, decompression or stream error is logged and returned as false, so
                // DownloadStudy moves on to the next file and throws once at the end.
                CapiTrace.WriteError(e, $"Failed to download server file: {serverFile.Name}.");
                return false;
            }
            finally
            {
                if (File.Exists(cacheFilePath))
                {
                    File.Delete(cacheFilePath);
                }
                if (File.Exists(cacheGzipFilePath))
                {
                    File.Delete(cacheGzipFilePath);
                }
            }
        }

        /// <summary>
        /// Splits a SQLite file into its 100-byte header and the rest. The header and its SHA-256
        /// are text-encoded into the result. The stream, left just past the header, is gzipped into
        /// destinationFile, and the SHA-256 of the finished gzip file is encoded as ZippedChecksum.
        /// ReadWrite sharing lets the file open while other handles hold it. A file shorter than
        /// 100 bytes gives a shorter header and an empty remainder.
        /// </summary>
        private SplitSqliteInfo PrepareSqliteForUpload(string sourceFile, string destinationFile)
        {
            var zippedInfo = new SplitSqliteInfo { ZippedFilePath = destinationFile};

            using (var sha256 = SHA256.Create())
            using (var fileStream = File.Open(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // leaveOpen true keeps fileStream usable for the gzip copy after the reader is
                // disposed.
                using (var fileReader = new BinaryReader(fileStream, Encoding.UTF8, true))
                {
                    byte[] headerBytes = fileReader.ReadBytes(SQLiteHeaderLength);
                    byte[] headerChecksumBytes = sha256.ComputeHash(headerBytes);
                        
                    zippedInfo.HeaderData = _textEncoder.Encode(headerBytes);
                    zippedInfo.HeaderChecksum = _textEncoder.Encode(headerChecksumBytes);
                }

                using (var zippedFileStream = File.Create(destinationFile))
                {
                    // Leaving zippedFileStream open lets the checksum be taken after the
                    // GZipStream is disposed, which writes out the last compressed bytes.
                    using (var zipper = new GZipStream(zippedFileStream, CompressionMode.Compress, true))
                    {
                        fileStream.CopyTo(zipper);
                    }

                    // Rewound so the hash covers the whole gzip file instead of starting at the
                    // end of what was written.
                    zippedFileStream.Position = 0;
                    var zippedChecksumBytes = sha256.ComputeHash(zippedFileStream);
                    zippedInfo.ZippedChecksum = _textEncoder.Encode(zippedChecksumBytes);
                }
            }

            return zippedInfo;
        }

        /// <summary>
        /// Sends a gzip file made by PrepareSqliteForUpload as the study's data upload. A status
        /// call with the gzip checksum as Version returns the offset to resume from. Chunks of up
        /// to ClientMaxUploadSize bytes are then posted with their offset, length, checksum and
        /// encoded data. A final request with Finalize set, the full length and the split-off
        /// SQLite header returns the monitor id that MonitorUntilComplete polls. The gzip file is
        /// deleted whether or not the upload succeeds.
        /// </summary>
        private async Task<string> UploadCompressedSqlite(Study study, string url, SplitSqliteInfo splitInfo, int progressPercentToUse)
        {
            var statusRequest = new StudyDataUploadStatusApiRequest
            {
                DeviceId = _context.Settings.DeviceId,
                DeviceOS = _context.OSName,
                Password = _password,
                StudyName = study.StudyName,
                StudyPath = study.StudyServerPath,
                Version = splitInfo.ZippedChecksum
            };
            var statusResponse = await _restHandler.PostApiCall<StudyDataUploadStatusApiRequest, OffsetApiResponse>(url, statusRequest).ConfigureAwait(false);
            CapiTrace.WriteInfo($"Beginning upload of compressed SQLite file for study Id {study.Id} - {study.StudyName}. The server has requested we start at offset {statusResponse.Offset}.");

            var uploadRequest = new StudyDataUploadApiRequest
            {
                DeviceId = _context.Settings.DeviceId,
                DeviceOS = _context.OSName,
                Password = _password,
                StudyName = study.StudyName,
                StudyPath = study.StudyServerPath,
                Version = splitInfo.ZippedChecksum
            };

            try
            {
                using (var gzipFile = new FileStream(splitInfo.ZippedFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // An offset at or past the end leaves the position at 0, so the whole file is
                    // sent again; otherwise sending resumes at that offset.
                    if (statusResponse.Offset >= gzipFile.Length)
                    {
                        CapiTrace.WriteWarning($"The server expected the client to start at offset {statusResponse.Offset} but the client file length {gzipFile.Length} is smaller than the offset. We'll start over at offset 0.");
                    }
                    else
                    {
                        gzipFile.Position = statusResponse.Offset;
                    }

                    // Let the user see the progress for upload. Since future updates are based on the percentage of the total download that has been completed, we also increment the download progress by the same amount of progress as an uploaded chunk.
                    // E.g. if the percentage uploaded is 20%, we'll consider this to be an additional 20% downloaded. If 50% is uploaded, we'll consider that to be an additional 50% downloaded.
                    double chunkPercentToUse;
                    double numberOfCompletedChunks;
                    // A 1,200,000-byte file gives ceil(2.29) = 3 chunks, so with a 25 share each
                    // chunk is worth 8.33. Resuming at offset 524,288 counts ceil(1.0) = 1 chunk
                    // as done and adds 8.33 at once. A file no larger than one chunk is sent in
                    // one piece worth the whole share, with nothing counted beforehand.
                    if (gzipFile.Length > ClientMaxUploadSize)
                    {
                        var numberOfChunks = Math.Ceiling(gzipFile.Length / (double)ClientMaxUploadSize);
                        chunkPercentToUse = progressPercentToUse / numberOfChunks;
                        numberOfCompletedChunks = Math.Ceiling(gzipFile.Position / (double)ClientMaxUploadSize);
                    }
                    else
                    {
                        chunkPercentToUse = progressPercentToUse;
                        numberOfCompletedChunks = 0;
                    }

                    var oldValue = _progressValue;
                    _progressValue += (numberOfCompletedChunks * chunkPercentToUse);
                    if (_progressValue != oldValue)
                    {
                        SetUpdatingProgress();
                    }

                    using (var sha256 = SHA256.Create())
                    using (var gzipReader = new BinaryReader(gzipFile, Encoding.UTF8, true))
                    {
                        // Each pass reads at most one chunk and advances the position by the bytes
                        // read.
                        while (gzipFile.Position != gzipFile.Length)
                        {
                            var offset = gzipFile.Position;
                            var byteArray = gzipReader.ReadBytes(ClientMaxUploadSize);

                            var base64Data = _textEncoder.Encode(byteArray);
                            var dataChecksumBytes = sha256.ComputeHash(byteArray);
                            var dataChecksum = _textEncoder.Encode(dataChecksumBytes);

                            uploadRequest.Offset = offset;
                            uploadRequest.Checksum = dataChecksum;
                            uploadRequest.Length = byteArray.Length;
                            uploadRequest.Data = base64Data;

                            CapiTrace.WriteInfo($"Sending {uploadRequest.Length} bytes out of {gzipFile.Length} bytes total at offset {uploadRequest.Offset}.");
                            await _restHandler.PostApiCall<StudyDataApiRequest, ApiResponse>(url, uploadRequest).ConfigureAwait(false);
                            _progressValue += chunkPercentToUse;
                            SetUpdatingProgress();
                        }
                    }

                    // The finalize request reuses the same object: the chunk fields are cleared,
                    // Length becomes the whole gzip size and the header from
                    // PrepareSqliteForUpload is attached.
                    uploadRequest.Offset = null;
                    uploadRequest.Data = null;
                    uploadRequest.Checksum = null;
                    uploadRequest.Length = gzipFile.Length;
                    uploadRequest.Finalize = true;
                    uploadRequest.SqliteHeader = splitInfo.HeaderData;
                    uploadRequest.SqliteHeaderChecksum = splitInfo.HeaderChecksum;
                }
                CapiTrace.WriteInfo("Finalizing upload");
                var dataUploadFinalizeResponse = await _restHandler.PostApiCall<StudyDataUploadApiRequest, StudyDataUploadApiResponse>(url, uploadRequest).ConfigureAwait(false);
                return dataUploadFinalizeResponse.MonitorId;
            }
            finally
            {
                File.Delete(splitInfo.ZippedFilePath);
            }
        }

        /// <summary>
        /// Polls the server every 1.5 seconds with the monitor id from the finalize call and
        /// returns once a response reports IsFinished. It also waits before the first poll.
        /// </summary>
        private async Task MonitorUntilComplete(Study study, string monitorId, string url)
        {
            var monitorRequest = new MonitorCheckApiRequest
            {
                DeviceId = _context.Settings.DeviceId,
                DeviceOS = _context.OSName,
                MonitorId = monitorId,
                Password = _password,
                StudyName = study.StudyName,
                StudyPath = study.StudyServerPath
            };
            bool isFinished;
            do
            {
                await Task.Delay(1500);

                var monitorResponse = await _restHandler.PostApiCall<MonitorCheckApiRequest, MonitorCheckApiResponse>(url, monitorRequest).ConfigureAwait(false);
                isFinished = monitorResponse.IsFinished;
            } while (!isFinished);
        }

        /// <summary>
        /// Uploads the study's main database as a non-removal backup, but only when the file exists
        /// and holds respondents. Otherwise its share of progress is added at once.
        /// </summary>
        private async Task BackupStudy(Study study, string url, int progressPercentToUse)
        {
            var dbFile = Path.Combine(study.LocalPath, "admin", $"{study.StudyName}.sqlite");
            if (File.Exists(dbFile))
            {
                // If we don't have any respondents we don't need to backup the file.
                if (await _studyDal.HasRespondents(study, false).ConfigureAwait(false))
                {
                    CapiTrace.WriteInfo($"Backing up study database for study id {StudyId} - {study.StudyName}.");
                    var gzipPath = dbFile + ".gz";
                    var zippedInfo = PrepareSqliteForUpload(dbFile, gzipPath);
                    await UploadRespondentSqliteFile(study, url, zippedInfo, false, progressPercentToUse);
                }
                else
                {
                    _progressValue += progressPercentToUse;
                    SetUpdatingProgress();
                }
            }
            else
            {
                _progressValue += progressPercentToUse;
                SetUpdatingProgress();
            }
        }

        /// <summary>
        /// Uploads a prepared gzip file as a backup, resuming at the offset the server returns for
        /// this Version. Unlike UploadCompressedSqlite, there is no separate finalize call: the
        /// chunk that reaches the end of the file carries Last, FinalLength and the SQLite header.
        /// When isRemoval is true, RemovalBackup holds the current Unix time and the same value
        /// goes on every chunk; otherwise it is null. Progress grows per chunk as in the data
        /// upload.
        /// </summary>
        private async Task UploadRespondentSqliteFile(Study study, string url, SplitSqliteInfo splitInfo, bool isRemoval, int progressPercentToUse)
        {
            var statusRequest = new StudyBackupStatusApiRequest
            {
                DeviceId = _context.Settings.DeviceId,
                DeviceOS = _context.OSName,
                Password = _password,
                StudyName = study.StudyName,
                StudyPath = study.StudyServerPath,
                Version = splitInfo.ZippedChecksum,
                RemovalBackup = isRemoval ? DateTimeOffset.Now.ToUnixTimeSeconds() : (long?)null
            };
            var statusResponse = await _restHandler.PostApiCall<StudyBackupStatusApiRequest, OffsetApiResponse>(url, statusRequest).ConfigureAwait(false);

            var uploadRequest = new StudyBackupApiRequest
            {
                DeviceId = _context.Settings.DeviceId,
                DeviceOS = _context.OSName,
                Password = _password,
                StudyName = study.StudyName,
                StudyPath = study.StudyServerPath,
                Version = splitInfo.ZippedChecksum,
                RemovalBackup = statusRequest.RemovalBackup
            };

            try
            {
                using (var gzipFile = new FileStream(splitInfo.ZippedFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Same resume rule as the data upload: an offset at or past the end restarts
                    // from 0.
                    if (statusResponse.Offset >= gzipFile.Length)
                    {
                        CapiTrace.WriteWarning($"The server expected the client to start at offset {statusResponse.Offset} but the client file length {gzipFile.Length} is smaller than the offset. We'll start over at offset 0.");
                    }
                    else
                    {
                        gzipFile.Position = statusResponse.Offset;
                    }

                    // Let the user see the progress for upload.
                    double chunkPercentToUse;
                    double numberOfCompletedChunks;
                    if (gzipFile.Length > ClientMaxUploadSize)
                    {
                        var numberOfChunks = Math.Ceiling(gzipFile.Length / (double)ClientMaxUploadSize);
                        chunkPercentToUse = progressPercentToUse / numberOfChunks;
                        numberOfCompletedChunks = Math.Ceiling(gzipFile.Position / (double)ClientMaxUploadSize);
                    }
                    else
                    {
                        chunkPercentToUse = progressPercentToUse;
                        numberOfCompletedChunks = 0;
                    }

                    var oldValue = _progressValue;
                    _progressValue += (numberOfCompletedChunks * chunkPercentToUse);
                    if (_progressValue != oldValue)
                    {
                        SetUpdatingProgress();
                    }

                    using (var sha256 = SHA256.Create())
                    using (var gzipReader = new BinaryReader(gzipFile, Encoding.UTF8, true))
                    {
                        while (gzipFile.Position != gzipFile.Length)
                        {
                            var offset = gzipFile.Position;
                            var byteArray = gzipReader.ReadBytes(ClientMaxUploadSize);

                            var base64Data = _textEncoder.Encode(byteArray);
                            var dataChecksumBytes = sha256.ComputeHash(byteArray);
                            var dataChecksum = _textEncoder.Encode(dataChecksumBytes);

                            uploadRequest.Offset = offset;
                            uploadRequest.Checksum = dataChecksum;
                            uploadRequest.Length = byteArray.Length;
                            uploadRequest.Data = base64Data;
                            
                            // Position is checked after the read, so this holds for the chunk that
                            // ends the file. For a 1,200,000-byte file with no resume, the third
                            // chunk, at offset 1,048,576 with 151,424 bytes, is the last.
                            if (gzipFile.Position == gzipFile.Length)
                            {
                                uploadRequest.Last = true;
                                uploadRequest.FinalLength = gzipFile.Length;
                                uploadRequest.SqliteHeader = splitInfo.HeaderData;
                                uploadRequest.SqliteHeaderChecksum = splitInfo.HeaderChecksum;

                                CapiTrace.WriteInfo($"Sending {uploadRequest.Length} bytes out of {gzipFile.Length} bytes total at offset {uploadRequest.Offset}. This is the last section of data.");
                                await _restHandler.PostApiCall<StudyDataApiRequest, ApiResponse>(url, uploadRequest).ConfigureAwait(false);
                                _progressValue += chunkPercentToUse;
                                SetUpdatingProgress();
                            }
                            else
                            {
                                // Reset because the same request object is reused for every chunk.
                                uploadRequest.Last = false;

                                CapiTrace.WriteInfo($"Sending {uploadRequest.Length} bytes out of {gzipFile.Length} bytes total at offset {uploadRequest.Offset}.");
                                await _restHandler.PostApiCall<StudyDataApiRequest, ApiResponse>(url, uploadRequest).ConfigureAwait(false);
                                _progressValue += chunkPercentToUse;
                                SetUpdatingProgress();
                            }
                        }
                    }
                }
            }
            finally
            {
                File.Delete(splitInfo.ZippedFilePath);
            }
        }

        /// <summary>
        /// Deletes the study record and then its local folder with all its contents; a folder that
        /// doesn't exist is skipped.
        /// </summary>
        private async Task RemoveStudy(Study study)
        {
            CapiTrace.WriteInfo($"Removing study Id {StudyId} - {study.StudyName}.");
            await _capiDal.DeleteStudyAsync(study.Id).ConfigureAwait(false);
            if (Directory.Exists(study.LocalPath))
            {
                Directory.Delete(study.LocalPath, true);
            }
        }

        /// <summary>
        /// Applies the server's study info: the closed-survey state and respondent deletions.
        /// Respondents to delete come from two sources gathered into one set, so a respondent named
        /// by both counts once: those before the server's DeleteBefore time, shifted to the local
        /// clock, and those in the server's explicit list. With none, the share is added and the
        /// method ends. Otherwise they are removed, the removal is acknowledged to the server as a
        /// comma-separated list, and a cache copy of the database taken just before the removal
        /// call is uploaded as a removal backup.
        /// </summary>
        private async Task StudyInfoTablePull(Study study, string url, int progressPercentToUse)
        {
            if (!_studyDal.StudyIsLoaded(study))
            {
                return;
            }

            CapiTrace.WriteInfo($"Study Id {StudyId} - {study.StudyName} comparing with server...");

            var apiRequest = new StudyInfoSyncApiRequest
            {
                DeviceId = _context.Settings.DeviceId,
                DeviceOS = _context.OSName,
                Password = _password,
                StudyName = study.StudyName,
                StudyPath = study.StudyServerPath
            };
            // Times taken around the call, in Unix seconds, estimate the offset between the server
            // and local clocks.
            var beforeTime = DateTimeOffset.Now.ToUnixTimeSeconds();
            var syncResponse = await _restHandler.PostApiCall<StudyInfoSyncApiRequest, StudyInfoSyncApiResponse>(url, apiRequest).ConfigureAwait(false);
            var afterTime = DateTimeOffset.Now.ToUnixTimeSeconds();

            var deleteBefore = syncResponse.DeleteBefore;
            var respondentsToDelete = new HashSet<int>();

            CapiTrace.WriteInfo($"Server instructed to delete before {syncResponse.DeleteBefore}.");
            foreach (var deleteRespondent in syncResponse.DeleteRespondents)
            {
                CapiTrace.WriteInfo($"Server instructed to delete sys_RespNum {deleteRespondent.RespondentNumber} with start time {deleteRespondent.StartTime}.");
            }
            await _studyDal.UpdateStudyInfoClosedValues(study, syncResponse.CloseSurvey, syncResponse.CloseSurveyMessage).ConfigureAwait(false);
            var numDataTables = await _studyDal.GetNumberOfDataTables(study, false).ConfigureAwait(false);

            // Only a positive DeleteBefore triggers time-based deletion.
            if (deleteBefore > 0)
            {  
                // If before is 1000, after is 1004 and the server timestamp is 900, the half round
                // trip is 2 and the difference is 1004 - 900 - 2 = 102, so a DeleteBefore of 800
                // becomes 902 in local time. Integer division drops half seconds.
                var halfRoundTrip = (afterTime - beforeTime) / 2;
                var serverDiff = afterTime - syncResponse.ServerTimestamp - halfRoundTrip;
                deleteBefore += serverDiff;
                var respondentsToDeleteBefore = await _studyDal.GetRespondentsToDeleteBefore(study, deleteBefore).ConfigureAwait(false);

                foreach (var respondentNumber in respondentsToDeleteBefore)
                {
                    respondentsToDelete.Add(respondentNumber);
                }
            }

            // The explicit list is checked whether or not a DeleteBefore time was given.
            var listedRespondentsToDelete = await _studyDal.GetRespondentsToDelete(study, syncResponse.DeleteRespondents).ConfigureAwait(false);
            foreach (var respondentNumber in listedRespondentsToDelete)
            {
                respondentsToDelete.Add(respondentNumber);
            }

            // If we didn't find any we can complete the update here. Otherwise, we'll update during the db upload.
            if (respondentsToDelete.Count == 0)
            {
                _progressValue += progressPercentToUse;
                SetUpdatingProgress();

                CapiTrace.WriteInfo($"Study Id {StudyId} - {study.StudyName} matches server.");
                return;
            }

            var dbFile = Path.Combine(study.LocalPath, "admin", $"{study.StudyName}.sqlite");
            var backupDbFile = Path.Combine(_context.PathsProvider.CacheDirectory, $"{study.StudyName}.sqlite");
            File.Copy(dbFile, backupDbFile, true);
            try
            {
                CapiTrace.WriteInfo($"Study Id {StudyId} - {study.StudyName} " +
                                    $"deleting respondent ids {string.Join(", ", respondentsToDelete)} as instructed by server.");
                await _studyDal.RemoveRespondentsFromMainAndBackup(study, respondentsToDelete, numDataTables);

                var ackRequest = new StudyInfoAckApiRequest
                {
                    DeletedRespondents = string.Join(",", respondentsToDelete),
                    DeviceId = _context.Settings.DeviceId,
                    DeviceOS = _context.OSName,
                    Password = _password,
                    StudyName = study.StudyName,
                    StudyPath = study.StudyServerPath
                };
                // The removed respondent numbers are acknowledged before the backup upload starts.
                await _restHandler.PostApiCall<StudyInfoAckApiRequest, ApiResponse>(url, ackRequest).ConfigureAwait(false);

                CapiTrace.WriteInfo($"Backing up study database changes made after comparing with the server for study id {StudyId} - {study.StudyName}.");
                var gzipPath = backupDbFile + ".gz";
                var zippedInfo = PrepareSqliteForUpload(backupDbFile, gzipPath);
                // The upload adds the share chunk by chunk, which matches the single addition on
                // the no-deletion path.
                await UploadRespondentSqliteFile(study, url, zippedInfo, true, progressPercentToUse).ConfigureAwait(false);
            }
            finally
            {
                // The copy is deleted on every exit, even if the removal, the acknowledgement or
                // the upload throws.
                File.Delete(backupDbFile);
            }
        }

        /// <summary>
        /// Sends the current cumulative percent as an "updating" status on CallbackKey's recurring
        /// response; final statuses go through SendValue instead.
        /// </summary>
        private void SetUpdatingProgress()
        {
            capiBridge.RecurrentResponse(CallbackKey, new StatusResult { Status = "updating", ProgressValue = _progressValue });
        }
    }
}
