/*
 * Starts a command line as the user who owns a given process, on that user's desktop and with that
 * user's environment. Start follows one chain of Win32 calls: it opens the client process, then
 * its token, duplicates that as a primary token, builds the user's environment block, and passes
 * both to CreateProcessAsUserW. The finally block releases whatever was obtained, whichever step
 * failed. Failure turns each failed step into a Win32Exception and must run straight after that
 * call.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using NLog;

namespace GalneRen.Services;

/// <summary>
/// Starts a program as the owner of another process, in that owner's session: the service runs as
/// SYSTEM and starts GaltalixBrowser as the user whose client asked for it.
/// </summary>
public static class UserProcess
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// These are the Win32 header values. OpenProcessToken needs TOKEN_DUPLICATE so
    /// DuplicateTokenEx can copy the token, and TOKEN_PRIMARY asks for the token type that
    /// CreateProcessAsUserW takes.
    /// </summary>
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
    private const uint TOKEN_DUPLICATE = 0x0002;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const int SECURITY_IMPERSONATION = 2;
    private const int TOKEN_PRIMARY = 1;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NO_WINDOW = 0x08000000;

    /// <summary>
    /// Mirrors the native STARTUPINFOW layout; cb must hold its size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(IntPtr token, string? applicationName, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
        ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// commandLine holds the executable's path as its first token. A failed call throws a
    /// Win32Exception that names the call.
    /// </summary>
    public static void Start(string commandLine, string workingDirectory, int clientProcessId)
    {
        // All four start at zero, so the finally block can tell which were obtained and release
        // only those.
        IntPtr process = IntPtr.Zero, token = IntPtr.Zero, primaryToken = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            process = OpenProcess(PROCESS_QUERY_INFORMATION, false, clientProcessId);
            if (process == IntPtr.Zero) throw Failure("OpenProcess");
            if (!OpenProcessToken(process, TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY, out token)) throw Failure("OpenProcessToken");
            // The copy is made as a primary token with the widest access the caller can get, and
            // that copy is what starts the process.
            if (!DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SECURITY_IMPERSONATION, TOKEN_PRIMARY, out primaryToken)) throw Failure("DuplicateTokenEx");
            // With inherit set to false, the block is built from the user's profile alone, without
            // this process's own variables.
            if (!CreateEnvironmentBlock(out environment, primaryToken, false)) throw Failure("CreateEnvironmentBlock");

            // lpDesktop names the interactive window station and its default desktop, so the new
            // process runs on the user's desktop.
            var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            // applicationName is null, so the executable comes from the first token of the command
            // line. The StringBuilder gives CreateProcessW the writable buffer it may change.
            // CREATE_UNICODE_ENVIRONMENT matches the Unicode block from CreateEnvironmentBlock.
            if (!CreateProcessAsUserW(primaryToken, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false,
                CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT, environment, workingDirectory, ref startupInfo, out PROCESS_INFORMATION processInformation))
            {
                throw Failure("CreateProcessAsUserW");
            }
            logger.Info($"Started process {processInformation.dwProcessId} as the owner of process {clientProcessId}");
            // The new process is not waited on, so its thread and process handles are closed at
            // once.
            CloseHandle(processInformation.hThread);
            CloseHandle(processInformation.hProcess);
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            // A zero handle means that step never succeeded, so it is skipped; the others are
            // closed in reverse order of opening.
            foreach (IntPtr handle in new[] { primaryToken, token, process })
            {
                if (handle != IntPtr.Zero) CloseHandle(handle);
            }
        }
    }

    private static Win32Exception Failure(string call)
    {
        // This reads the last error before any later call can overwrite it. The message pairs the
        // call's name with the system text for the code, for example code 5 gives "OpenProcess
        // failed: " followed by the access-denied text.
        int error = Marshal.GetLastWin32Error();
        return new Win32Exception(error, $"{call} failed: {new Win32Exception(error).Message}");
    }
}
