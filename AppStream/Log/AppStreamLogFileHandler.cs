/*
 * Gives static access to log-file upload, archiving, diagnostic and crash-dump operations. Each
 * method forwards unchanged to one handler instance, so all callers share that handler's state.
 */
using System.Threading;
using System.Threading.Tasks;
using AppStream.Api;

namespace AppStream.Log
{
    public static class AppStreamLogFileHandler
    {
        /// <summary>
        /// Created once by the factory before the first member of this class is used. It lives for
        /// the rest of the process and is never replaced.
        /// </summary>
        private static readonly AppStreamLogFileHandlerCore Handler = AppStreamLogFileHandlerFactory.CreateDefault();

        public static void Initialize()
        {
            Handler.Initialize();
        }

        public static Task UploadAndArchiveFile(string filePath, UploadType uploadType, CancellationToken cancellationToken)
        {
            return Handler.UploadAndArchiveFile(filePath, uploadType, cancellationToken);
        }

        public static Task AsyncUploadAndArchiveOldFiles(CancellationToken cancellationToken)
        {
            return Handler.AsyncUploadAndArchiveOldFiles(cancellationToken);
        }

        public static void UploadAndArchiveFilesOnAppClose(CancellationToken cancellationToken)
        {
            Handler.UploadAndArchiveFilesOnAppClose(cancellationToken);
        }

        public static Task UploadDiagnosticLogsAsync(CancellationTokenSource cancellationTokenSource)
        {
            return Handler.UploadDiagnosticLogsAsync(cancellationTokenSource);
        }

        public static void WaitForDiagnosticLogsCountDown()
        {
            Handler.WaitForDiagnosticLogsCountDown();
        }

        public static void ClearTempFiles()
        {
            Handler.ClearTempFiles();
        }

        public static Task UploadCrashDumpFilesAsync(CancellationTokenSource cancellationTokenSource)
        {
            return Handler.UploadCrashDumpFilesAsync(cancellationTokenSource);
        }

    }
}
