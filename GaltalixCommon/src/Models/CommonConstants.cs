/*
 * Central store of fixed names, mode and session-type labels, architecture tags and timeouts in
 * seconds, plus the built-in origin list, all exposed as static readonly fields read through the
 * type name.
 */
using System.Collections.Generic;

namespace GaltalixCommon.Models
{
    /// <summary>
    /// Every member is static readonly rather than const, so other assemblies read these values at
    /// run time and see a change here without being recompiled against it.
    /// </summary>
    public class CommonConstants
    {
        /// <summary>
        /// The value is the same text as the field name.
        /// </summary>
        public static readonly string GALTALIX_USERID = "GALTALIX_USERID";
        /// <summary>
        /// Loopback and EdgeExtension are two mode labels kept side by side here; the value text,
        /// not the field name, is what the code holds.
        /// </summary>
        public static readonly string LOOPBACK_MODE = "Loopback";
        public static readonly string EDGE_EXTENSION_MODE = "EdgeExtension";
        public static readonly string WORLD_SID = "WorldSid";
        /// <summary>
        /// Pipe name given as a bare name with no path prefix.
        /// </summary>
        public static readonly string NATIVE_MESSAGING_PIPE_NAME = "calberio-messaging-pipe";
        /// <summary>
        /// Process names are given without a file extension.
        /// </summary>
        public static readonly string GALTALIX_BROWSER_PROCESS_NAME = "GaltalixBrowser";
        public static readonly string CALBERIO_PROCESS_NAME = "CalbeRio";
        public static readonly string GALTALIX_BROWSER_CACHE_FOLDER = "Cache";
        /// <summary>
        /// Session-type values are camelCase, unlike the PascalCase mode labels above, so they
        /// cannot be swapped with those.
        /// </summary>
        public static readonly string SESSION_TYPE_SCREEN_RECORDING = "screenRecording";
        public static readonly string SESSION_TYPE_LIVE_SCREEN_MONITORING = "liveScreenMonitoring";
        /// <summary>
        /// Architecture tags use a lowercase x.
        /// </summary>
        public static readonly string ARCHITECTURE_X86 = "x86";
        public static readonly string ARCHITECTURE_X64 = "x64";
        /// <summary>
        /// Timeouts are whole seconds; 120 here is two minutes.
        /// </summary>
        public static readonly int GALTALIX_IDLE_USER_SESSION_TIMEOUT_SECONDS = 120;
        /// <summary>
        /// The server-side connect wait (20 seconds) is twice the browser client's wait on the next
        /// line (10 seconds).
        /// </summary>
        public static readonly int GALTALIX_PIPE_SERVER_CONNECT_TIMEOUT_SECONDS = 20;
        public static readonly int GALTALIX_BROWSER_PIPE_CLIENT_CONNECT_TIMEOUT_SECONDS = 10;

        /// <summary>
        /// Built-in trusted web origins. Configuration always adds to this list and can never
        /// remove entries from it. Each entry is scheme plus host, with no trailing slash or path.
        /// </summary>
        public static readonly IReadOnlyCollection<string> allowedOriginsList = new[]
        {
            "https://apps.mypurecloud.com",
            "https://apps.mypurecloud.com.au",
            "https://apps.mypurecloud.jp",
            "https://apps.mypurecloud.de",
            "https://apps.mypurecloud.ie",
            "https://apps.usw2.pure.cloud",
            "https://apps.cac1.pure.cloud",
            "https://apps.euw2.pure.cloud",
            "https://apps.apne2.pure.cloud",
            "https://apps.sae1.pure.cloud",
            "https://apps.aps1.pure.cloud",
            "https://apps.use2.us-gov-pure.cloud",
            "https://apps.mec1.pure.cloud",
            "https://apps.apne3.pure.cloud",
            "https://apps.euc2.pure.cloud",
            "https://apps.apse1.pure.cloud",
            "https://apps.mxc1.pure.cloud",
            "https://apps.edee1.eusc-pure.cloud",
            "https://apps.inindca.com",
            "https://apps.inintca.com",
            "https://app-regional.inindca.com",
            "https://app-regional.inintca.com",
            "https://app-regional.mypurecloud.com",
            "https://app-regional.usw2.pure.cloud",
            "https://app-regional.mypurecloud.jp",
            "https://app-regional.apne2.pure.cloud",
            "https://app-regional.apne3.pure.cloud",
            "https://app-regional.aps1.pure.cloud",
            "https://app-regional.apse1.pure.cloud",
            "https://app-regional.mypurecloud.com.au",
            "https://app-regional.cac1.pure.cloud",
            "https://app-regional.mypurecloud.ie",
            "https://app-regional.euw2.pure.cloud",
            "https://app-regional.mypurecloud.de",
            "https://app-regional.euc2.pure.cloud",
            "https://app-regional.mec1.pure.cloud",
            "https://app-regional.mxc1.pure.cloud",
            "https://app-regional.sae1.pure.cloud",
            "https://app-regional.edee1.eusc-pure.cloud",
            "https://app-regional.use2.us-gov-pure.cloud"
        };
    }
}
