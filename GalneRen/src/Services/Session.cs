using System.Collections.Concurrent;
using GaltalixCommon.Models;
using GaltalixCommon.Services;
using GalneRen.Models;
using NLog;

namespace GalneRen.Services
{
    /// <summary>
    /// Process-wide state shared by all callers. The setters replace a whole map, so code holding
    /// the previous instance keeps working on it.
    /// </summary>
    public static class Session
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        // Stores the user ids against named pipes.
        private static ConcurrentDictionary<string, PipeServerReaderWriter> userIdToPipe = new ConcurrentDictionary<string, PipeServerReaderWriter>();

        // Stores the user info against userId.
        private static ConcurrentDictionary<string, UserInfo> userInfo = new ConcurrentDictionary<string, UserInfo>();

        public static ConcurrentDictionary<string, PipeServerReaderWriter> UserIdToPipe
        {
            get { return userIdToPipe; }
            set { userIdToPipe = value; }
        }

        public static ConcurrentDictionary<string, UserInfo> UserInfo
        {
            get { return userInfo; }
            set { userInfo = value; }
        }

        /// <summary>
        /// A missing pipe entry only logs a warning. Cache cleanup starts either way and is not
        /// awaited.
        /// </summary>
        public static void CleanUpUserSession(string userId)
        {
            logger.Info($"Cleaning up user session: {userId}");

            if (UserIdToPipe.TryRemove(userId, out var pipeServer))
            {
                try{
                    // Only IOException and ObjectDisposedException are absorbed here; any other
                    // dispose error reaches the caller before cache cleanup starts.
                    pipeServer.pipeServer.Dispose();
                }catch (Exception ex) when(ex is IOException || ex is ObjectDisposedException){
                    // Pipe might already be disconnected by the client, no action needed
                    logger.Info($"Pipe could not be closed due to following error : {ex}");
                }
            }
            else
            {
                logger.Warn($"Pipe for user {userId} not found in dictionary");
            }
            // Clean up the cache directory in a background task to avoid blocking the request
            _ = FileSystemService.DeleteAllDirectoriesStartingWithAsync(CommonConstants.GALTALIX_BROWSER_CACHE_FOLDER, userId);
        }
    }
}
