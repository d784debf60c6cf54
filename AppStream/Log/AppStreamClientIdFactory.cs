/*
 * Keeps a per-user client ID that persists across runs: the first request reads it from a file in
 * a local app-data directory, and a new GUID is generated and saved when the file is missing,
 * unreadable, the wrong size or not a GUID. The static factory sends all callers through one
 * shared provider, so the ID is read at most once and then served from memory. Resetting deletes
 * the old file, or creates the directory if it is missing, before the new ID is written.
 */
using System;
using AppStream.Infrastructure;
using log4net;
using AppStream.Utils;

namespace AppStream.Log
{
    public static class AppStreamClientIdFactory
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamClientIdFactory));

        /// <summary>
        /// Built once when the class is first used. Both facade methods share this instance, so a
        /// reset is seen by later GetClientId calls in the same process.
        /// </summary>
        private static readonly AppStreamClientIdProvider Provider =
            new AppStreamClientIdProvider(
                new AppStreamFileSystem(),
                Constants.AppDataLocalAmazonAppStreamClientPath,
                Constants.ClientIdFilePath);

        public static string GetClientId()
        {
            return Provider.GetClientId();
        }

        public static string ResetClientId()
        {
            return Provider.ResetClientId();
        }
    }

    /// <summary>
    /// Wrapper class to hold getting / creating a client Id.  
    /// If stored locally on the client already use that, 
    /// otherwise generate a new one and save it
    /// </summary>
    internal sealed class AppStreamClientIdProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamClientIdFactory));

        private readonly IAppStreamFileSystem _fileStore;
        private readonly string _appDataDirectory;
        private readonly string _clientIdFilePath;

        /// <summary>
        /// Null until the first GetClientId or ResetClientId call. After that it caches the ID, and
        /// ResetClientId replaces it.
        /// </summary>
        private string _clientId;

        /// <summary>
        /// Accepted file sizes run from 9 to 50 bytes inclusive. For example, a standard
        /// 36-character GUID string fits this range.
        /// </summary>
        private static readonly int minCidFileSizeBytes = "123456789".Length;
        private static readonly int maxCidFileSizeBytes = 50;

        public AppStreamClientIdProvider(
            IAppStreamFileSystem fileStore,
            string appDataDirectory,
            string clientIdFilePath)
        {
            _fileStore = fileStore;
            _appDataDirectory = appDataDirectory;
            _clientIdFilePath = clientIdFilePath;
        }

        public string GetClientId()
        {
            if (_clientId == null)
            {
                try
                {
                    _clientId = ReadCidFromFile();
                }
                catch (Exception)
                {
                    // ReadCidFromFile logs and rethrows read failures, so any such failure ends
                    // here and is replaced by a fresh ID.
                    _clientId = ResetClientId();
                }
            }

            return _clientId;
        }

        public string ResetClientId()
        {
            if (_fileStore.DirectoryExists(_appDataDirectory))
            {
                try
                {
                    // If deletion fails, the error is only logged and a new ID is still produced.
                    _fileStore.DeleteFile(_clientIdFilePath);
                }
                catch (Exception e)
                {
                    Log.Error("Failed to Delete File: " + AppStreamUtils.GetMaskedFilePath(_clientIdFilePath), e);
                }
            }
            else
            {
                // If the directory cannot be created, the error is only logged. The write below
                // then fails on its own and only logs a warning.
                SetUpLocalAppStreamAppData();
            }

            // The new ID is cached and returned even if WriteToCidFile fails. In that case only
            // this process keeps it.
            _clientId = Guid.NewGuid().ToString();
            WriteToCidFile();

            Log.Info("Reset Client ID. New Client ID: " + _clientId);

            return _clientId;
        }

        private void SetUpLocalAppStreamAppData()
        {
            try
            {
                _fileStore.CreateDirectory(_appDataDirectory);
            }
            catch (Exception e)
            {
                Log.Error("Failed to create directory: " + AppStreamUtils.GetMaskedFilePath(_appDataDirectory), e);
            }
        }

        private void WriteToCidFile()
        {
            try
            {
                _fileStore.WriteLine(_clientIdFilePath, _clientId);
            }
            catch (Exception e)
            {
                Log.Warn("Caught exception while writing to CID file.", e);
            }
        }

        private string ReadCidFromFile()
        {
            try
            {
                long fileSize = _fileStore.GetFileLength(_clientIdFilePath);
                // A file outside the size range is never read. For example, a 5-byte file goes
                // straight to a reset.
                if (fileSize < minCidFileSizeBytes || fileSize > maxCidFileSizeBytes)
                {
                    return ResetClientId();
                }
                _clientId = _fileStore.ReadFirstLine(_clientIdFilePath);
            }
            catch (Exception e)
            {
                Log.Error("Unable to get client id from file: " + AppStreamUtils.GetMaskedFilePath(_clientIdFilePath), e);
                // The rethrow hands control to GetClientId's catch, which resets the ID.
                throw;
            }

            // Content that passes the size check but is not a GUID, such as a truncated line, also
            // leads to a reset.
            if (!Guid.TryParse(_clientId, out _))
            {
                Log.Error("Could not re-parse GUID from read client ID. Client ID must be malformed - resetting it.");
                return ResetClientId();
            }

            return _clientId;
        }
    }
}
