/*
 * Decides whether a newer client build is published in an RSS-style appcast feed, downloads its
 * MSI with a random start delay, retries and byte-range resume, checks the file's DSA and
 * Authenticode signatures, and runs msiexec silently when no client process is running.
 * CheckForUpdates drives the whole path under a one-slot semaphore: IsUpdateAvailable reads the
 * feeds, DownloadWithRetryAsync wraps DownloadInstallerAsync, and LaunchInstallerFromDirectory
 * does the install. Files live in a per-context, per-version folder holding the MSI, a .partial
 * file with a .metadata JSON record while downloading, a "downloaded" sentinel once complete, and
 * the msiexec log. Outcomes are reported both as an UpdateCheckResult and as counts sent to the
 * metric handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudWatch.Model;
using WorkSpacesApps.Windows.Common.Metric;
using WorkSpacesApps.Windows.Common.Settings;
using WorkSpacesApps.Windows.Common.Utils;

namespace WorkSpacesApps.Windows.Common.AutoUpdate
{
    /// <summary>
    /// Implements IDesktopUpdateWorker; each instance owns its own HttpClient, signature validator
    /// and semaphore, so calls are serialized only against other calls on the same instance.
    /// </summary>
    public class SilentUpdateWorker : IDesktopUpdateWorker
    {
        public SilentUpdateWorker(IAppConfig appConfig, IFileValidator fileValidator, ISettingsProvider settingsProvider, IAppStreamMetricHandler appStreamMetricHandler)
        {
            _metricHandler = appStreamMetricHandler;
            _appConfig = appConfig;
            _fileValidator = fileValidator;
            _settingsProvider = settingsProvider;
        }

        /// <summary>
        /// Runs one full update cycle and maps each exit to a response: AlreadyLatest when there is
        /// nothing to do, the client is gated out or the EnterpriseInstallerExe file is found;
        /// RetryNormal or RetryExtended after download, URL, signature or install trouble;
        /// RetryShort while the app is running; Success after a good install; LockNotAcquired when
        /// another cycle holds the lock; and Exception for anything thrown. Feed values for
        /// cooldown and retry wait are passed back unchanged. The cancellation token only reaches
        /// the waits inside DownloadWithRetryAsync.
        /// </summary>
        public async Task<UpdateCheckResponse> CheckForUpdates(string[] urls, FeedFallbackMode fallbackMode = FeedFallbackMode.Alternate, CancellationToken cancellationToken = default(CancellationToken))
        {
            var lockTaken = false;
            try
            {
                // A zero timeout makes the wait return false at once instead of queuing, so an
                // overlapping call leaves immediately; lockTaken is read in finally so the slot is
                // released only by the call that took it.
                lockTaken = await _semaphore.WaitAsync(0);
                if (lockTaken)
                {
                    _log.Info("Check for updates lock taken");
                    // In a per-user context, the presence of the file at EnterpriseInstallerExe
                    // ends the cycle as AlreadyLatest before anything is downloaded; all-user
                    // contexts ignore that file.
                    if (!_appConfig.IsAllUserContext && File.Exists(EnterpriseInstallerExe))
                    {
                        _log.Info("Enterprise Deployment Tool detected — skipping per-user MSI migration");
                        _metricHandler.EmitCount("EnterpriseInstallSkipped", 1);
                        _metricHandler.EmitCount("CheckForUpdatesSuccess", 1);
                        return new UpdateCheckResponse(UpdateCheckResult.AlreadyLatest);
                    }
                    // Clears the download folder named after the version now running before the
                    // feed is read; only versions newer than the running one are downloaded, so a
                    // folder for this version is never reused by this method.
                    DeleteDownloadedInstaller();
                    var updateInfo = await IsUpdateAvailable(urls, fallbackMode).ConfigureAwait(false);
                    // A feed item without a URL, version or DSA signature is treated the same as
                    // no update, since the download and validation steps below need all three.
                    if (!updateInfo.IsAvailable || string.IsNullOrWhiteSpace(updateInfo.DownloadUrl) ||
                        updateInfo.Version is null || string.IsNullOrWhiteSpace(updateInfo.DsaSignature))
                    {
                        _log.Info("No updates available");
                        _metricHandler.EmitCount("CheckForUpdatesSuccess", 1);
                        return new UpdateCheckResponse(UpdateCheckResult.AlreadyLatest);
                    }

                    // Batch gate: clients with batch number above the rollout threshold skip this update
                    if (updateInfo.DeploymentBatch is not null)
                    {
                        var clientBatch = GetOrCreateClientBatch();
                        // The batch file is read or created only when the feed sets a batch. Lower
                        // client numbers get the update first: with clientBatch 37, a feed batch
                        // of 25 skips this client, a batch of 40 lets it through, and a batch of
                        // 100 admits every stored value.
                        if (clientBatch > updateInfo.DeploymentBatch.Value)
                        {
                            _log.Info($"Batch gate: clientBatch={clientBatch} > deploymentBatch={updateInfo.DeploymentBatch.Value}. Skipping update.");
                            _metricHandler.EmitCount("BatchGateSkipped", 1);
                            _metricHandler.EmitCount("CheckForUpdatesSuccess", 1);
                            return new UpdateCheckResponse(UpdateCheckResult.AlreadyLatest);
                        }
                        _log.Info($"Batch gate passed: clientBatch={clientBatch} <= deploymentBatch={updateInfo.DeploymentBatch.Value}");
                    }

                    // Only an absolute https URL is downloaded; anything else, including a
                    // relative or unparsable URL, returns RetryExtended before the version folder
                    // is created.
                    if (!Uri.TryCreate(updateInfo.DownloadUrl, UriKind.Absolute, out var uri) ||
                        !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                    {
                        _log.Error("Not downloading the update because the installer URL is not HTTPS.");
                        _metricHandler.EmitCount("InstallerUrlNotHttps", 1);
                        _metricHandler.EmitCount("CheckForUpdatesFault", 1);
                        return new UpdateCheckResponse(UpdateCheckResult.RetryExtended, updateInfo.ExtendedCooldownHours, updateInfo.ProcessWaitRetrySeconds);
                    }

                    // For example, version 2.1.0 in an all-user context gives
                    // InstallDataPath\all\2.1.0, which holds the MSI, its .partial and .metadata
                    // companions, the sentinel and msiexec.log.
                    var destinationPath = GetInstallDataPath(updateInfo.Version);
                    var fileDownloadedSentinel = Path.Combine(destinationPath, DownloadedSentinel);
                    var installerPath = Path.Combine(destinationPath, AmazonWorkSpacesMsi);
                    // The sentinel is written only after DownloadWithRetryAsync reports success,
                    // so its presence means the MSI here is complete and the download is skipped.
                    if (!File.Exists(fileDownloadedSentinel))
                    {
                        _log.Info($"Downloading {updateInfo.Version} installer to TEMP");

                        // fresh download if no partial file exist
                        if (!File.Exists(installerPath + PartialFileSuffix))
                        {
                            // No partial file means nothing to resume, so the folder is emptied
                            // and recreated to drop any leftovers such as an old MSI or metadata
                            // file.
                            DeleteAndCreateDirectory(destinationPath);
                        }
                        // Downdload support resume
                        else
                        {
                            // A partial file exists, so the folder is kept as it is; the .partial
                            // and .metadata files stay for DownloadInstallerAsync to resume from.
                            Directory.CreateDirectory(destinationPath);
                        }

                        // A null result means success; otherwise the reason's
                        // RequiresExtendedCooldown chooses between the extended and the normal
                        // retry result below.
                        var failureReason = await DownloadWithRetryAsync(updateInfo.DownloadUrl, installerPath, updateInfo.MaxInitialDelayMinutes, updateInfo.DownloadRateLimitMBps, cancellationToken).ConfigureAwait(false);
                        if (failureReason != null)
                        {
                            _metricHandler.EmitCount("CheckForUpdatesFault", 1);
                            return failureReason.RequiresExtendedCooldown()
                                ? new UpdateCheckResponse(UpdateCheckResult.RetryExtended, updateInfo.ExtendedCooldownHours, updateInfo.ProcessWaitRetrySeconds)
                                : new UpdateCheckResponse(UpdateCheckResult.RetryNormal, updateInfo.ExtendedCooldownHours, updateInfo.ProcessWaitRetrySeconds);
                        }

                        _metricHandler.EmitCount("DownloadSuccess", 1);
                        // The sentinel's content is only its own file name; later code reads just
                        // its existence and its last write time, which
                        // GetInstallationDelaySinceDownload measures from.
                        using (var streamWriter = new StreamWriter(fileDownloadedSentinel, false, Encoding.UTF8))
                        {
                            streamWriter.WriteLine(Path.GetFileName(fileDownloadedSentinel));
                        }
                    }
                    else
                    {
                        _log.Info($"Not downloading update again as downloaded file sentinel already exists in TEMP for version {updateInfo.Version}");
                        _metricHandler.EmitCount("DownloadSkipped", 1);
                    }

                    // Validate DSA signature
                    if (!_fileValidator.Validate(installerPath, updateInfo.DsaSignature))
                    {
                        _log.Error("Not installing the update because the signatures don't match.");
                        _metricHandler.EmitCount("InvalidInstallerSignature", 1);
                        _metricHandler.EmitCount("CheckForUpdatesFault", 1);
                        // Emptying the folder also removes the sentinel, so the next cycle
                        // downloads the installer again instead of revalidating the same rejected
                        // file; the Authenticode branch below does the same.
                        DeleteAndCreateDirectory(destinationPath);
                        return new UpdateCheckResponse(UpdateCheckResult.RetryExtended, updateInfo.ExtendedCooldownHours, updateInfo.ProcessWaitRetrySeconds);
                    }

                    // Verify Authenticode signature
                    if (!_signatureValidator.IsTrusted(installerPath))
                    {
                        _log.Error("Not installing the update because the installer is not validly signed.");
                        _metricHandler.EmitCount("InstallerNotAuthenticodeSigned", 1);
                        _metricHandler.EmitCount("InvalidInstallerSignature", 1);
                        _metricHandler.EmitCount("CheckForUpdatesFault", 1);
                        DeleteAndCreateDirectory(destinationPath);
                        return new UpdateCheckResponse(UpdateCheckResult.RetryExtended, updateInfo.ExtendedCooldownHours, updateInfo.ProcessWaitRetrySeconds);
                    }

                    // Runs only after both signatures pass, so a rejected download never removes
                    // older version folders; the parent of destinationPath is the per-context
                    // folder holding one subfolder per version.
                    RemoveOlderVersionInstaller(Directory.GetParent(destinationPath).FullName, updateInfo.Version);

                    // When a process with the configured name is found, the validated files stay
                    // in place with their sentinel, so the next cycle skips the download and goes
                    // straight to validation and install.
                    if (!IsWorkSpaceAppsRunning())
                    {
                        _log.Info($"Installing WorkSpaces Applications {updateInfo.Version}");
                        // Emits the seconds since the sentinel was written; a download finished
                        // three hours earlier reports 10800.
                        var delay = GetInstallationDelaySinceDownload(fileDownloadedSentinel);
                        _metricHandler.EmitCount("UpdateInstallationDelay", (int)delay.TotalSeconds);
                        // The install context from configuration also selects the per-user or
                        // per-machine msiexec arguments; a false result covers a bad signature, a
                        // failing exit code and a timeout alike.
                        var installationSuccess = LaunchInstallerFromDirectory(installerPath, Path.Combine(destinationPath, MsiExecLog), destinationPath, _appConfig.IsAllUserContext);
                        _metricHandler.EmitCount(installationSuccess ? "CheckForUpdatesSuccess" : "CheckForUpdatesFault", 1);
                        return installationSuccess
                            ? new UpdateCheckResponse(UpdateCheckResult.Success, updateInfo.ExtendedCooldownHours, updateInfo.ProcessWaitRetrySeconds)
                            : new UpdateCheckResponse(UpdateCheckResult.RetryNormal, updateInfo.ExtendedCooldownHours, updateInfo.ProcessWaitRetrySeconds);
                    }
                    else
                    {
                        _log.Info("WorkSpaces Applications is running. Skip installation");
                        _metricHandler.EmitCount("UpdateBlockedByRunningApp", 1);
                        _metricHandler.EmitCount("CheckForUpdatesSuccess", 1);
                        // A blocked install still counts as a successful check, and RetryShort is
                        // returned only in this case.
                        return new UpdateCheckResponse(UpdateCheckResult.RetryShort, updateInfo.ExtendedCooldownHours, updateInfo.ProcessWaitRetrySeconds);
                    }
                }
                else
                {
                    _log.Info("Skip check for updates because the lock is taken");
                    // No metric is emitted here, and finally does not release because this call
                    // never held the slot.
                    return new UpdateCheckResponse(UpdateCheckResult.LockNotAcquired);
                }
            }
            catch (Exception e)
            {
                // Any exception that escapes, including from feed reading, file I/O, a cancelled
                // wait or the process start, ends the cycle with Exception; only its message is
                // logged.
                _metricHandler.EmitCount("CheckForUpdatesFault", 1);
                _log.Error("Error in checking for updates. " + e.Message);
                return new UpdateCheckResponse(UpdateCheckResult.Exception);
            }
            finally
            {
                if (lockTaken)
                {
                    _semaphore.Release();
                }
            }
        }

        /// <summary>
        /// Walks the feed URLs in order and returns the first item whose version is higher than the
        /// running ProductVersion, copying the optional scheduling fields; returns UpdateInfo.None
        /// when no URL yields one, including for an empty array. Unreachable or unparsable feeds
        /// move on to the next URL; what follows a readable feed with no newer version depends on
        /// fallbackMode.
        /// </summary>
        private async Task<UpdateInfo> IsUpdateAvailable(string[] urls, FeedFallbackMode fallbackMode = FeedFallbackMode.Alternate)
        {
            foreach (var url in urls)
            {
                _log.Info("Checking update url " + url);
                // The version check is repeated per entry, so an unparsable ProductVersion makes
                // every entry fall through and the method returns UpdateInfo.None.
                if (!string.IsNullOrWhiteSpace(url) && Version.TryParse(_appConfig.ProductVersion, out var currentVersion))
                {
                    _log.Info($"Current version: {currentVersion}");
                    var appCast = string.Empty;

                    try
                    {
                        appCast = await GetAppCastFileAsync(url);
                    }
                    catch (Exception e)
                    {
                        _metricHandler.EmitCount("FeedUrlUnreachable", 1);
                        _log.Error("Error in reading the feed url. " + e.Message);

                        continue;
                    }

                    Rss appCastModel;
                    try
                    {
                        appCastModel = ParseHelpers.ParseXml<Rss>(appCast);
                    }
                    catch (Exception parseEx)
                    {
                        _metricHandler.EmitCount("FeedParsingError", 1);
                        _log.Error("Failed to parse appcast XML: " + parseEx.Message);
                        // A parse failure counts like an unreachable feed and never triggers the
                        // PrimaryThenFailover stop below.
                        continue;
                    }

                    // Only the channel's single Item is considered; a missing channel, item or
                    // enclosure leaves enclosure null and falls to the warning.
                    var item = appCastModel?.Channel?.Item;
                    var enclosure = item?.Enclosure;
                    if (enclosure != null && !string.IsNullOrWhiteSpace(enclosure.Url))
                    {
                        if (Version.TryParse(enclosure.Version, out var availableVersion))
                        {
                            _log.Info($"current version: {currentVersion}, appcast version: {availableVersion}");

                            // An equal or older feed version is not an update; running 3.2.0
                            // against a feed at 3.2.0 falls through to the next URL or the stop
                            // below.
                            if (availableVersion > currentVersion)
                            {
                                _log.Info($"Update available: {availableVersion}");
                                // Each optional field is copied only when its Specified flag is
                                // set, so absent feed values become null: no batch gate, default
                                // delay and rate limit in DownloadWithRetryAsync, and null
                                // cooldown values in the response.
                                return new UpdateInfo
                                {
                                    IsAvailable = true,
                                    DownloadUrl = enclosure.Url,
                                    Version = availableVersion,
                                    DsaSignature = enclosure.DsaSignature,
                                    MaxInitialDelayMinutes = item.MaxInitialDelayMinutesSpecified ? item.MaxInitialDelayMinutes : null,
                                    ExtendedCooldownHours = item.ExtendedCooldownHoursSpecified ? item.ExtendedCooldownHours : null,
                                    ProcessWaitRetrySeconds = item.ProcessWaitRetrySecondsSpecified ? item.ProcessWaitRetrySeconds : null,
                                    DownloadRateLimitMBps = item.DownloadRateLimitMBpsSpecified ? item.DownloadRateLimitMBps : null,
                                    DeploymentBatch = item.BatchSpecified ? item.Batch : null
                                };
                            }
                        }
                        else
                            _log.Warn("Appcast version cannot be found");
                    }
                    else
                        _log.Warn("Appcast url cannot be found");

                    // With PrimaryThenFailover the first feed that was read and parsed is final
                    // even without a newer version; other modes go on to the next URL. Moving to
                    // another feed then happens only when one cannot be fetched or parsed.
                    if (fallbackMode == FeedFallbackMode.PrimaryThenFailover)
                        return UpdateInfo.None;
                }
                else
                {
                    _log.Warn("Current version cannot be found");
                }
            }

            return UpdateInfo.None;
        }

        /// <summary>
        /// Waits a random start delay, then tries DownloadInstallerAsync up to MaxRetryAttempts + 1
        /// times, returning null on success or the classified DownloadFailureReason that stopped
        /// it. A non-transient failure stops at once; a transient one is retried after an
        /// exponential backoff with jitter.
        /// </summary>
        private async Task<DownloadFailureReason> DownloadWithRetryAsync(string url, string destinationPath, int? maxInitialDelayMinutes, int? downloadRateLimitMBps, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The feed or default limit in MB/s becomes bytes per second in decimal megabytes, so
            // 5 becomes 5,000,000.
            var effectiveRateLimitBytes = (downloadRateLimitMBps ?? DownloadPolicy.DefaultDownloadRateLimitMBps) * 1_000_000L;
            var effectiveMaxDelay = TimeSpan.FromMinutes(maxInitialDelayMinutes ?? DownloadPolicy.DefaultDownloadMaxDelayMinutes);
            // The start delay is uniform in [0, max), capped at int.MaxValue milliseconds; with a
            // 30-minute maximum it falls between 0 and 1,799,999 ms, and a maximum of 0 gives no
            // wait at all.
            var initialDelayMs = new Random().Next(0, (int)Math.Min(effectiveMaxDelay.TotalMilliseconds, int.MaxValue));
            var initialDelay = TimeSpan.FromMilliseconds(initialDelayMs);
            if (initialDelay > TimeSpan.Zero)
            {
                _log.Info($"Initial download delay: {initialDelay.TotalSeconds:F0}s (max={effectiveMaxDelay.TotalMinutes:F0}min, source={(maxInitialDelayMinutes.HasValue ? "feed" : "default")})");
                // Cancelling the token during this wait throws out of this method to the catch in
                // CheckForUpdates, before DownloadStarted is emitted.
                await Task.Delay(initialDelay, cancellationToken).ConfigureAwait(false);
            }
            _metricHandler.EmitCount("DownloadStarted", 1);
            var downloadWallClock = new Stopwatch();

            // attempt runs from 0 to MaxRetryAttempts inclusive, so a value of 3 allows one first
            // try and three retries.
            for (var attempt = 0; attempt <= DownloadPolicy.MaxRetryAttempts; attempt++)
            {
                try
                {
                    // The stopwatch is restarted per attempt, so DownloadDuration covers only the
                    // successful attempt, not earlier failures or backoff waits.
                    downloadWallClock.Restart();
                    await DownloadInstallerAsync(url, destinationPath, effectiveRateLimitBytes).ConfigureAwait(false);
                    downloadWallClock.Stop();
                    _metricHandler.EmitCount("DownloadDuration", (int)downloadWallClock.Elapsed.TotalSeconds);
                    return null;
                }
                catch (Exception ex)
                {
                    var failureReason = ClassifyException(ex);

                    _log.Error($"Download attempt {attempt + 1} failed: {failureReason.FailureType} - {ex.Message}");

                    // Each stopped download emits exactly one DownloadFault, tagged with the
                    // category and the HTTP status when there is one; transient failures on
                    // earlier attempts are only logged.
                    if (!failureReason.IsTransient() || attempt == DownloadPolicy.MaxRetryAttempts)
                    {
                        _metricHandler.EmitCount("DownloadFault", 1, new List<Dimension>
                        {
                            new Dimension { Name = "FailureCategory", Value = failureReason.FailureType.ToString() },
                            new Dimension { Name = "ErrorCode", Value = failureReason.HttpStatusCode != null ? $"HTTP_{failureReason.HttpStatusCode}" : failureReason.FailureType.ToString() }
                        });
                        return failureReason;
                    }

                    // Cancelling the token during the backoff wait throws out of the loop without
                    // a DownloadFault metric.
                    var backoffDelayMs = CalculateBackoffDelayMs(attempt);
                    _log.Info($"Retrying in {backoffDelayMs / 1000}s (attempt {attempt + 1}/{DownloadPolicy.MaxRetryAttempts})");
                    await Task.Delay(backoffDelayMs, cancellationToken).ConfigureAwait(false);
                }
            }

            return new DownloadFailureReason(DownloadFailureType.UnexpectedError);
        }

        /// <summary>
        /// Doubles the base delay per attempt and adds up to half of it again as jitter; with a
        /// base of 1000 ms, attempt 2 gives 4000 ms plus 0 to 1999 ms.
        /// </summary>
        private int CalculateBackoffDelayMs(int attempt)
        {
            var baseDelay = DownloadPolicy.BaseRetryDelayMs * (1 << attempt);

            var jitter = new Random().Next(0, baseDelay / 2);

            return baseDelay + jitter;
        }

        /// <summary>
        /// Maps an exception from one download attempt to a DownloadFailureReason, whose
        /// IsTransient and RequiresExtendedCooldown drive the retry and cooldown decisions.
        /// TaskCanceledException derives from OperationCanceledException, so its case must come
        /// before the general one to be reached.
        /// </summary>
        private DownloadFailureReason ClassifyException(Exception ex)
        {
            switch (ex)
            {
                case HttpRequestException httpEx:
                    return ClassifyHttpException(httpEx);

                case UnauthorizedAccessException:
                    return new DownloadFailureReason(DownloadFailureType.FileAccessError);

                case IOException ioEx:
                    return ClassifyIOException(ioEx);

                case TaskCanceledException cancelEx:
                    // A cancellation whose own token was not cancelled is reported as
                    // RequestTimeout; one whose token was cancelled is reported as Cancelled.
                    return !cancelEx.CancellationToken.IsCancellationRequested
                        ? new DownloadFailureReason(DownloadFailureType.RequestTimeout)
                        : new DownloadFailureReason(DownloadFailureType.Cancelled);

                case OperationCanceledException:
                    return new DownloadFailureReason(DownloadFailureType.Cancelled);

                default:
                    return new DownloadFailureReason(DownloadFailureType.UnexpectedError);
            }
        }

        /// <summary>
        /// Splits HTTP failures by status: no status or a socket inner exception means the
        /// connection itself failed, 408 is a timeout, 429 is throttling, 5xx a server error and
        /// 4xx a client error.
        /// </summary>
        private DownloadFailureReason ClassifyHttpException(HttpRequestException httpEx)
        {
            if (httpEx.InnerException is System.Net.Sockets.SocketException)
            {
                return new DownloadFailureReason(DownloadFailureType.SocketError);
            }

            if (httpEx.StatusCode == null)
            {
                return new DownloadFailureReason(DownloadFailureType.SocketError);
            }

            var statusCode = httpEx.StatusCode.Value;
            var statusCodeInt = (int)statusCode;

            switch (statusCode)
            {
                case HttpStatusCode.RequestTimeout:
                    return new DownloadFailureReason(DownloadFailureType.RequestTimeout, statusCodeInt);

                case HttpStatusCode.TooManyRequests:
                    return new DownloadFailureReason(DownloadFailureType.HttpThrottled, statusCodeInt);

                default:
                    if (statusCodeInt >= 500)
                    {
                        return new DownloadFailureReason(DownloadFailureType.HttpServerError, statusCodeInt);
                    }
                    else if (statusCodeInt >= 400)
                    {
                        return new DownloadFailureReason(DownloadFailureType.HttpClientError, statusCodeInt);
                    }
                    else
                    {
                        // A status below 400 lands here, so a 302 is reported as SocketError
                        // without a status code attached.
                        return new DownloadFailureReason(DownloadFailureType.SocketError);
                    }
            }
        }

        /// <summary>
        /// Tells apart a full disk, a socket failure under the stream, a server reply rejected by
        /// DownloadInstallerAsync and any other disk error, checked in that order.
        /// </summary>
        private DownloadFailureReason ClassifyIOException(IOException ioEx)
        {
            // Keeps the low 16 bits of HResult, where the Win32 error code sits; 112 and 39 are
            // the two codes this method treats as a full disk.
            var errorCode = ioEx.HResult & 0xFFFF;
            if (errorCode == 112 || errorCode == 39)
            {
                return new DownloadFailureReason(DownloadFailureType.DiskFullDuringWrite);
            }

            if (ioEx.InnerException is System.Net.Sockets.SocketException)
            {
                return new DownloadFailureReason(DownloadFailureType.SocketError);
            }

            // IOExceptions thrown by DownloadInstallerAsync for a Content-Range mismatch or an
            // unrequested 206 carry InvalidResponseTag in their message, which is how they are
            // recognized here.
            if (ioEx.Message.Contains(InvalidResponseTag))
            {
                return new DownloadFailureReason(DownloadFailureType.InvalidResponse);
            }

            // The untagged IOExceptions this class throws for low disk space and size mismatches
            // reach this line unless their HResult matches the codes above.
            return new DownloadFailureReason(DownloadFailureType.DiskError);
        }

        /// <summary>
        /// Performs one download attempt: a HEAD request supplies ETag, length and range support,
        /// TryResumeFromPartial picks resume, fresh start or already done, a GET writes into the
        /// .partial file, and VerifyAndFinalize renames it to destinationPath. Failures are thrown
        /// for DownloadWithRetryAsync to classify; inconsistent server replies delete the partial
        /// state first so the retry starts fresh.
        /// </summary>
        private async Task DownloadInstallerAsync(string url, string destinationPath, long rateLimitBytesPerSecond)
        {
            var partialPath = destinationPath + PartialFileSuffix;
            var metadataPath = destinationPath + MetadataFileSuffix;

            try
            {
                using (var headRequest = new HttpRequestMessage(HttpMethod.Head, url))
                using (var headResponse = await _httpClient.SendAsync(headRequest, HttpCompletionOption.ResponseHeadersRead))
                {
                    headResponse.EnsureSuccessStatusCode();

                    var serverETag = headResponse.Headers.ETag?.Tag;
                    var hasContentLength = headResponse.Content.Headers.ContentLength.HasValue;
                    // Without Content-Length the 600 MB fallback is used for the disk check and
                    // metadata, and hasContentLength keeps that guess from ever marking a partial
                    // file complete.
                    var totalBytes = headResponse.Content.Headers.ContentLength ?? FallbackInstallerSize;
                    // Resume needs the server to advertise Accept-Ranges: bytes; a missing header
                    // counts as no range support.
                    var serverSupportsRange = headResponse.Headers.AcceptRanges?.Any(v => string.Equals(v, "bytes", StringComparison.OrdinalIgnoreCase)) ?? false;

                    // Resume attempt
                    var downloadTimer = Stopwatch.StartNew();
                    var (resumeOffset, isResume) = TryResumeFromPartial(
                        partialPath, metadataPath, url, serverETag, serverSupportsRange, totalBytes, hasContentLength, destinationPath);

                    // A negative offset is TryResumeFromPartial's signal that it already moved a
                    // complete partial file into place, so no GET is sent.
                    if (resumeOffset < 0)
                    {
                        return; // File already complete
                    }

                    // Disk space validation
                    ValidateDiskSpace(destinationPath, isResume ? totalBytes - resumeOffset : totalBytes);

                    // Save handshake metadata on fresh download
                    if (!isResume)
                    {
                        // The metadata is written before the GET, so if this attempt breaks off,
                        // the next attempt finds both .partial and .metadata and can resume.
                        SaveDownloadMetadata(metadataPath, url, serverETag, totalBytes);
                    }

                    // GET request
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        if (isResume)
                        {
                            // An open-ended range asks for everything from resumeOffset on, e.g.
                            // bytes=104857600- after 100 MB were saved.
                            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeOffset, null);
                            if (!string.IsNullOrWhiteSpace(serverETag))
                            {
                                // If-Range makes the server send the whole file with 200 instead
                                // of 206 when its ETag no longer matches, which the 200 branch
                                // below turns into a fresh download.
                                request.Headers.IfRange = new System.Net.Http.Headers.RangeConditionHeaderValue(
                                    new System.Net.Http.Headers.EntityTagHeaderValue(serverETag));
                            }
                        }

                        using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                        {
                            response.EnsureSuccessStatusCode();
                            var is206 = response.StatusCode == HttpStatusCode.PartialContent;

                            // Handshake validation
                            if (isResume && is206)
                            {
                                var contentRange = response.Content.Headers.ContentRange;
                                // The 206 must start exactly at the saved length, or appended
                                // bytes would not line up with the file on disk; on a mismatch the
                                // partial state is deleted and a tagged IOException ends this
                                // attempt.
                                if (contentRange?.From != resumeOffset)
                                {
                                    _log.Error($"Content-Range mismatch: expected From={resumeOffset}, got {contentRange?.From}.");
                                    _metricHandler.EmitCount("DownloadResumeRestart", 1);
                                    CleanupDownloadFiles(partialPath, metadataPath);
                                    throw new IOException($"{InvalidResponseTag} Content-Range mismatch: expected {resumeOffset}, got {contentRange?.From}. Will retry fresh.");
                                }
                            }
                            else if (isResume && !is206)
                            {
                                // A 200 on resume carries the full body, so the partial file is
                                // dropped, metadata is rewritten, and writing starts from byte 0
                                // because isResume is now false and the file opens with
                                // FileMode.Create.
                                _log.Error("Server returned 200 instead of 206 on resume, restarting download.");
                                _metricHandler.EmitCount("DownloadResumeRestart", 1);
                                resumeOffset = 0;
                                isResume = false;
                                CleanupDownloadFiles(partialPath, metadataPath);
                                SaveDownloadMetadata(metadataPath, url, serverETag, totalBytes);
                            }
                            else if (!isResume && is206)
                            {
                                // A 206 for a request sent without Range cannot be written as a
                                // whole file, so it is rejected with a tagged IOException after
                                // deleting the partial state.
                                _log.Error("Server returned 206 without resume request.");
                                _metricHandler.EmitCount("DownloadResumeRestart", 1);
                                CleanupDownloadFiles(partialPath, metadataPath);
                                throw new IOException($"{InvalidResponseTag} Server returned 206 without resume request. Will retry fresh.");
                            }

                            // Bytes go to the .partial file, never straight to destinationPath, so
                            // a broken transfer leaves only resumable partial data.
                            await DownloadToFileAsync(response, partialPath, isResume, rateLimitBytesPerSecond);
                            // The length to verify comes from the HEAD response, not the GET; when
                            // HEAD had no Content-Length, no size check is made.
                            VerifyAndFinalize(partialPath, metadataPath, destinationPath, headResponse.Content.Headers.ContentLength, downloadTimer);
                        }
                    }
                }
            }
            catch (IOException)
            {
                throw;
            }
            catch (HttpRequestException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Exceptions of other types are logged here before being rethrown; IOException and
                // HttpRequestException pass through and are logged by DownloadWithRetryAsync.
                _log.Error("An unexpected error occurred: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the offset to resume from with isResume true, (0, false) for a fresh download,
        /// or (-1, false) when the partial file was already complete and has been moved to
        /// destinationPath. A mismatch with the saved metadata deletes both partial files.
        /// </summary>
        private (long resumeOffset, bool isResume) TryResumeFromPartial(
            string partialPath, string metadataPath, string url, string serverETag,
            bool serverSupportsRange, long totalBytes, bool hasContentLength, string destinationPath)
        {
            // Both files are needed: without metadata there is nothing to check the partial bytes
            // against.
            if (!File.Exists(partialPath) || !File.Exists(metadataPath))
            {
                return (0L, false);
            }

            if (!TryValidateResumeContext(metadataPath, url, serverETag, serverSupportsRange))
            {
                CleanupDownloadFiles(partialPath, metadataPath);
                return (0L, false);
            }

            var partialFileInfo = new FileInfo(partialPath);
            // With a known length, a partial file at or beyond the expected size is finalized
            // without a GET, e.g. 629,145,600 bytes on disk against a Content-Length of
            // 629,145,600.
            if (hasContentLength && partialFileInfo.Length >= totalBytes)
            {
                _log.Info($"Partial file already complete ({partialFileInfo.Length} bytes), finalizing.");
                TryDelete(destinationPath);
                File.Move(partialPath, destinationPath);
                TryDelete(metadataPath);
                return (-1L, false); // Signal early return
            }

            if (partialFileInfo.Length > 0)
            {
                _log.Info($"Resuming download from byte {partialFileInfo.Length} of {totalBytes}, ETag={serverETag}");
                return (partialFileInfo.Length, true);
            }

            // An empty partial file gives nothing to resume, so its files are removed and the
            // download starts from byte 0.
            CleanupDownloadFiles(partialPath, metadataPath);
            return (0L, false);
        }

        /// <summary>
        /// Throws an IOException when the drive holding destinationPath has less free space than
        /// the bytes still to fetch plus the 160 MB margin; resuming at 200 MB of a 600 MB file
        /// needs 400 + 160 = 560 MB free.
        /// </summary>
        private void ValidateDiskSpace(string destinationPath, long remainingBytes)
        {
            var requiredSpace = remainingBytes + DefaultBufferBytes;
            var driveInfo = new DriveInfo(Path.GetPathRoot(destinationPath));

            if (driveInfo.AvailableFreeSpace < requiredSpace)
            {
                _log.Error($"Insufficient disk space. Required: {requiredSpace / 1024 / 1024}MB, Available: {driveInfo.AvailableFreeSpace / 1024 / 1024}MB");
                _metricHandler.EmitCount("DownloadSkippedInsufficientDiskSpace", 1, new List<Dimension>
                {
                    new Dimension { Name = "RequiredBytes", Value = requiredSpace.ToString() },
                    new Dimension { Name = "AvailableBytes", Value = driveInfo.AvailableFreeSpace.ToString() }
                });
                throw new IOException("Insufficient disk space for download");
            }
        }

        /// <summary>
        /// Streams the response body into the partial file, appending when resuming and truncating
        /// otherwise, with an inactivity timeout per read and a simple per-second rate limit.
        /// </summary>
        private async Task DownloadToFileAsync(HttpResponseMessage response, string partialPath, bool isResume, long rateLimitBytesPerSecond)
        {
            using (var contentStream = await response.Content.ReadAsStreamAsync())
            using (var fileStream = new FileStream(partialPath, isResume ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[DownloadBufferSize];
                var stopwatch = Stopwatch.StartNew();
                long bytesThisSecond = 0;

                // The token source starts a 30-second timer and CancelAfter after each chunk
                // pushes it forward, so only a stall that long between reads cancels the read; a
                // long but steady download is never cut off by it.
                using (var readCts = new CancellationTokenSource(ReadTimeoutMs))
                {
                    int bytesRead;
                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, readCts.Token)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead);
                        readCts.CancelAfter(ReadTimeoutMs);

                        bytesThisSecond += bytesRead;

                        // The limit is checked after each chunk: with full 80 KB reads at
                        // 5,000,000 bytes per second, the 62nd chunk brings the count to
                        // 5,079,040, and if 400 ms have passed the loop sleeps 600 ms before
                        // starting a new window.
                        if (bytesThisSecond >= rateLimitBytesPerSecond)
                        {
                            var elapsed = stopwatch.ElapsedMilliseconds;
                            if (elapsed < 1000)
                            {
                                await Task.Delay((int)(1000 - elapsed));
                            }
                            stopwatch.Restart();
                            bytesThisSecond = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the finished partial file against the expected length, deleting both partial
        /// files and throwing on a mismatch; otherwise moves it onto destinationPath and logs the
        /// average speed measured from just after the HEAD response.
        /// </summary>
        private void VerifyAndFinalize(string partialPath, string metadataPath, string destinationPath, long? expectedContentLength, Stopwatch downloadTimer)
        {
            var actualLength = new FileInfo(partialPath).Length;
            if (expectedContentLength.HasValue && actualLength != expectedContentLength.Value)
            {
                _log.Error($"Downloaded file size {actualLength} does not match expected {expectedContentLength.Value}");
                CleanupDownloadFiles(partialPath, metadataPath);
                throw new IOException($"File size mismatch: got {actualLength}, expected {expectedContentLength.Value}");
            }

            // The old file at destinationPath is deleted first because File.Move throws when the
            // target already exists.
            TryDelete(destinationPath);
            File.Move(partialPath, destinationPath);
            TryDelete(metadataPath);

            downloadTimer.Stop();
            var totalSeconds = downloadTimer.Elapsed.TotalSeconds;
            // Speed is in binary megabytes per second, e.g. 524,288,000 bytes in 100 s gives 5.00;
            // a zero elapsed time reports 0.
            var avgSpeedMBps = totalSeconds > 0 ? (actualLength / 1_048_576.0) / totalSeconds : 0;
            _log.Info($"Download completed: {actualLength / 1024 / 1024}MB in {totalSeconds:F1}s ({avgSpeedMBps:F2} MB/s) written to {destinationPath}");
        }

        /// <summary>
        /// Allows a resume only when the saved metadata names the same URL (case-insensitive), its
        /// ETag does not differ from the server's and the server supports ranges; an unreadable or
        /// unparsable metadata file counts as a mismatch.
        /// </summary>
        private bool TryValidateResumeContext(string metadataPath, string url, string serverETag, bool serverSupportsRange)
        {
            try
            {
                var metadataJson = File.ReadAllText(metadataPath);
                var metadata = System.Text.Json.JsonSerializer.Deserialize<DownloadMetadataFile>(metadataJson);

                if (metadata == null)
                {
                    return false;
                }

                if (!string.Equals(metadata.Url, url, StringComparison.OrdinalIgnoreCase))
                {
                    _log.Info("Metadata file URL mismatch, starting fresh");
                    return false;
                }

                // ETags are compared only when both sides have one, so a server or record without
                // an ETag does not block resuming.
                if (!string.IsNullOrWhiteSpace(serverETag) && !string.IsNullOrWhiteSpace(metadata.ETag) &&
                    !string.Equals(metadata.ETag, serverETag, StringComparison.Ordinal))
                {
                    _log.Info($"ETag mismatch: saved={metadata.ETag}, server={serverETag}. Server file changed, starting fresh.");
                    return false;
                }

                // Range support is checked last, so a record that matches is still discarded when
                // the server no longer advertises byte ranges.
                if (!serverSupportsRange)
                {
                    _log.Info("Server does not support Range requests, starting fresh");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Failed to read metadata file: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes URL, ETag and expected size as JSON next to the partial file; a write failure is
        /// only logged, and since TryResumeFromPartial needs this file, that download then cannot
        /// be resumed.
        /// </summary>
        private void SaveDownloadMetadata(string metadataPath, string url, string eTag, long totalBytes)
        {
            try
            {
                var metadata = new DownloadMetadataFile
                {
                    Url = url,
                    ETag = eTag,
                    TotalBytes = totalBytes
                };
                var metadataJson = System.Text.Json.JsonSerializer.Serialize(metadata);
                File.WriteAllText(metadataPath, metadataJson);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to write download metadata: " + ex.Message);
            }
        }

        private void CleanupDownloadFiles(string partialPath, string metadataPath)
        {
            TryDelete(partialPath);
            TryDelete(metadataPath);
        }

        /// <summary>
        /// Deletes one file and logs instead of throwing, so cleanup never interrupts the caller's
        /// own error path.
        /// </summary>
        private void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (Exception ex) { _log.Error($"Failed to delete {path}: {ex.Message}"); }
        }

        /// <summary>
        /// An unparsable ProductVersion skips the deletion, and errors are only logged, so this
        /// step never stops an update check.
        /// </summary>
        private void DeleteDownloadedInstaller()
        {
            try
            {
                var versionParsed = Version.TryParse(_appConfig.ProductVersion, out var currentVersion);
                if (versionParsed)
                {
                    var destinationPath = GetInstallDataPath(currentVersion);
                    DeleteDirectory(destinationPath);
                }
            }
            catch (Exception e)
            {
                _log.Error("Error in deleting downloaded installer, " + e.Message);
            }
        }

        /// <summary>
        /// If the delete fails the error is only logged, so the recreated folder may still hold old
        /// files.
        /// </summary>
        private void DeleteAndCreateDirectory(string path)
        {
            DeleteDirectory(path);

            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Removes a folder tree if present; a folder that vanishes between the check and the
        /// delete is ignored, and other errors are logged as warnings.
        /// </summary>
        private void DeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (DirectoryNotFoundException)
            { }
            catch (Exception e)
            {
                _log.Warn("Unable to delete existing update directory and contents, exception thrown " + e.Message);
            }
        }

        /// <summary>
        /// Version 3.1.2 in an all-user install gives InstallDataPath\all\3.1.2; per-user installs
        /// use the current Windows user name in place of all.
        /// </summary>
        private string GetInstallDataPath(Version appcastVersion)
        {
            var context = _appConfig.IsAllUserContext ? AllUser : Environment.UserName;
            return Path.Combine(_settingsProvider.InstallDataPath, context, appcastVersion.ToString());
        }

        /// <summary>
        /// Deletes sibling folders whose names parse as versions below currentVersion; with 3.1.0
        /// as the update, 3.0.9 is removed while 3.1.0 and a folder named temp stay. The first
        /// failure ends the loop and is logged.
        /// </summary>
        private void RemoveOlderVersionInstaller(string directory, Version currentVersion)
        {
            try
            {
                var directories = Directory.GetDirectories(directory);
                foreach (var dir in directories)
                {
                    var fileVersionParsed = Version.TryParse(Path.GetFileName(dir), out var destinationVersion);
                    if (fileVersionParsed && destinationVersion < currentVersion)
                    {
                        Directory.Delete(dir, true);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error in removing older versions' installers. " + e.Message);
            }
        }

        /// <summary>
        /// Looks for any process with the configured name on the local machine; a single match
        /// blocks the install.
        /// </summary>
        private bool IsWorkSpaceAppsRunning()
        {
            var processes = Process.GetProcessesByName(_settingsProvider.ProcessName);
            return processes.Length != 0;
        }

        /// <summary>
        /// Returns the persisted random batch number for this client, creating one if missing.
        /// File is stored in the same directory as the client ID file with no file extension.
        /// If anything goes wrong, defaults to batch 1 so updates are never permanently blocked.
        /// </summary>
        private int GetOrCreateClientBatch()
        {
            try
            {
                // The batch file sits beside the client ID file, so its folder comes from that
                // path.
                var dir = Path.GetDirectoryName(_settingsProvider.ClientIdFilePath);
                var filePath = Path.Combine(dir, BatchFileName);
                if (File.Exists(filePath))
                {
                    var raw = File.ReadAllText(filePath).Trim();
                    // A stored value is reused only if it is an integer from 1 to 100; anything
                    // else is replaced by a fresh draw below.
                    if (int.TryParse(raw, out var stored) && stored >= 1 && stored <= 100)
                    {
                        return stored;
                    }
                }
                // Next's upper bound is exclusive, so 100 + 1 yields 1 to 100 inclusive; the value
                // is saved so the client stays in the same batch on later checks.
                var batch = new Random().Next(1, 100 + 1);
                Directory.CreateDirectory(dir);
                File.WriteAllText(filePath, batch.ToString());
                _log.Info($"Assigned client batch number: {batch}");
                return batch;
            }
            catch (Exception e)
            {
                _log.Error("Error reading/writing batch file: " + e.Message + ". Defaulting to batch 1 (always update).");
                return 1; // Batch 1 = always eligible to update
            }
        }

        /// <summary>
        /// Flushes every buffering log4net appender so entries held in memory are written out;
        /// errors are logged and ignored.
        /// </summary>
        private void FlushMetrics()
        {
            try
            {
                foreach (var appender in log4net.LogManager.GetRepository().GetAppenders())
                {
                    if (appender is log4net.Appender.BufferingAppenderSkeleton buffered)
                    {
                        buffered.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Error flushing metrics: " + e.Message);
            }
        }

        /// <summary>
        /// Checks the Authenticode signature once more right before launch, then runs msiexec
        /// quietly with verbose logging into the version folder, waits up to ten minutes, and
        /// returns true only for the exit codes accepted below.
        /// </summary>
        private bool LaunchInstallerFromDirectory(string installerPath, string installerLogPath, string destinationPath, bool isAllUserContext)
        {
            if (!_signatureValidator.IsTrusted(installerPath))
            {
                _log.Error("Not installing the update because the installer is not validly signed.");
                _metricHandler.EmitCount("InstallerNotAuthenticodeSigned", 1);
                _metricHandler.EmitCount("InvalidInstallerSignature", 1);
                _metricHandler.EmitCount("CheckForUpdatesFault", 1);
                DeleteAndCreateDirectory(destinationPath);
                return false;
            }

            // All-user contexts install per machine with ALLUSERS=1; otherwise ALLUSERS=2 with
            // MSIINSTALLPERUSER=1 selects a per-user install.
            var allUserMode = isAllUserContext ? PerMachineInstallArg : PerUserInstallArg;

            var processStartInfo = new ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = $"/i \"{installerPath}\" {allUserMode} /norestart /qn /lvx* \"{installerLogPath}\" REBOOT=ReallySuppress AUTOUPDATED=TRUE REINSTALLMODE=amus",
                UseShellExecute = true,
                CreateNoWindow = true,
            };
            // Flushed just before launch, since the wait below can block this thread for up to ten
            // minutes.
            FlushMetrics();
            using (var process = new Process())
            {
                process.StartInfo = processStartInfo;
                process.Start();
                // 600000 ms is the ten-minute limit; on timeout false is returned and
                // InstallationTimeout is counted instead of an exit code.
                if (process.WaitForExit(600000))
                {
                    switch (process.ExitCode)
                    {
                        // Exit codes 0, 1056, 1641 and 3010 all count as a successful install;
                        // InstallationResult is emitted as 1 here and as 0 for failures.
                        case 0:
                        case 1056:
                        case 1641:
                        case 3010:
                            _log.Info($"Successfully installed update, exitcode: {process.ExitCode}");
                            _metricHandler.EmitCount("InstallationSuccess", 1, new List<Dimension>
                            {
                                new Dimension { Name = "MsiExitCode", Value = process.ExitCode.ToString() }
                            });
                            _metricHandler.EmitCount("InstallationResult", 1);
                            return true;
                        default:
                            // Any other exit code is reported with its raw value and the label
                            // from GetMsiFailureCategory.
                            _log.Error($"Failed to install update, exitcode: {process.ExitCode}");
                            _metricHandler.EmitCount("InstallationFailure", 1, new List<Dimension>
                            {
                                new Dimension { Name = "MsiExitCode", Value = process.ExitCode.ToString() },
                                new Dimension { Name = "FailureCategory", Value = GetMsiFailureCategory(process.ExitCode) }
                            });
                            _metricHandler.EmitCount("InstallationResult", 0);
                            return false;
                    }
                }
                else
                {
                    _log.Error("Timed out waiting for update process to complete after 10 minutes");
                    _metricHandler.EmitCount("InstallationTimeout", 1);
                    return false;
                }
            }
        }

        /// <summary>
        /// Fetches the feed body as text; a non-success status throws through
        /// EnsureSuccessStatusCode, and both error paths log and rethrow so IsUpdateAvailable
        /// counts the feed as unreachable.
        /// </summary>
        private async Task<string> GetAppCastFileAsync(string url)
        {
            try
            {
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException e)
            {
                _log.Error("Error making GET request: " + e.Message);
                throw;
            }
            catch (Exception ex)
            {
                _log.Error("An unexpected error occurred: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the time since the sentinel was last written, or zero when it is missing or its
        /// time cannot be read.
        /// </summary>
        private TimeSpan GetInstallationDelaySinceDownload(string sentinelPath)
        {
            try
            {
                if (File.Exists(sentinelPath))
                {
                    var downloadTime = File.GetLastWriteTimeUtc(sentinelPath);
                    return DateTime.UtcNow - downloadTime;
                }
            }
            catch { }
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Groups known msiexec failure codes into metric labels; two codes share one label and
        /// unlisted codes become Other.
        /// </summary>
        private string GetMsiFailureCategory(int exitCode)
        {
            switch (exitCode)
            {
                case 1500:
                case 1618:
                    return "AnotherInstallInProgress";

                case 1605:
                    return "UnknownProduct";

                case 1607:
                    return "UnknownComponent";

                case 1625:
                    return "PolicyBlocked";

                case 1632:
                    return "TempFolderInaccessible";

                case 1638:
                    return "AnotherVersionInstalled";

                case 1639:
                    return "InvalidCommandLine";

                case 1640:
                    return "TerminalServerBlocked";

                default:
                    return "Other";
            }
        }

        /// <summary>
        /// One logger shared by all instances.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(SilentUpdateWorker));

        private readonly IAppConfig _appConfig;
        private readonly IAppStreamMetricHandler _metricHandler;
        private readonly ISettingsProvider _settingsProvider;
        private IFileValidator _fileValidator;

        /// <summary>
        /// Folder name used by GetInstallDataPath for all-user installs in place of the user name.
        /// </summary>
        private const string AllUser = "all";
        private const string PerUserInstallArg = "ALLUSERS=2 MSIINSTALLPERUSER=1";
        private const string PerMachineInstallArg = "ALLUSERS=1";
        /// <summary>
        /// Name of the sentinel file that marks a finished download inside a version folder.
        /// </summary>
        private const string DownloadedSentinel = "downloaded";
        /// <summary>
        /// File name the MSI is saved under inside each version folder.
        /// </summary>
        private const string AmazonWorkSpacesMsi = "Amazon+WorkSpaces+Apps.msi";
        private const string MsiExecLog = "msiexec.log";

        /// <summary>
        /// Checked only in per-user contexts at the start of CheckForUpdates; if the file exists
        /// the cycle ends without downloading.
        /// </summary>
        private static readonly string EnterpriseInstallerExe = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Amazon WorkSpaces Applications Client Installer", "AppStreamClient.exe");

        /// <summary>
        /// One client serves the feed request and every HEAD and GET of the download, with its
        /// default settings.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Used twice per install: after download validation and again right before msiexec starts.
        /// </summary>
        private readonly AuthenticodeSignatureValidator _signatureValidator = new AuthenticodeSignatureValidator();

        private const int DownloadBufferSize = 81920; // 80KB buffer for optimal disk and network I/O
        private const int ReadTimeoutMs = 30000; // 30 seconds read timeout
        private const long DefaultBufferBytes = 160L * 1024 * 1024; // 160MB disk space buffer
        private const long FallbackInstallerSize = 600L * 1024 * 1024; // 600MB fallback
        private const string PartialFileSuffix = ".partial";
        private const string MetadataFileSuffix = ".metadata";
        /// <summary>
        /// Prefix put in IOException messages so ClassifyIOException can tell rejected server
        /// replies from disk errors.
        /// </summary>
        private const string InvalidResponseTag = "[InvalidResponse]";
        /// <summary>
        /// Leading dot and no extension; the file holds only the batch number as text.
        /// </summary>
        private const string BatchFileName = ".client_batch";

        /// <summary>
        /// One slot, so at most one CheckForUpdates cycle runs per instance at a time.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// JSON shape of the .metadata file written by SaveDownloadMetadata and read by
        /// TryValidateResumeContext.
        /// </summary>
        private class DownloadMetadataFile
        {
            public string Url { get; set; }

            public string ETag { get; set; }

            public long TotalBytes { get; set; }
        }
    }
}
