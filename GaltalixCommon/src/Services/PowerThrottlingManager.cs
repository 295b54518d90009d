/*
 * Uses the Windows GetProcessInformation and SetProcessInformation calls to control
 * execution-speed power throttling of a process, which lets Windows run it at lower performance to
 * save power. SetHighQoS first reads the current state. Unless throttling is already explicitly
 * turned off, it writes a state with the execution-speed control bit set and its state bit
 * cleared, which opts the process out. Win32 failures and exceptions are logged as warnings and
 * not passed to the caller.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GaltalixCommon.Services
{
    public class PowerThrottlingManager
    {
        /// <summary>
        /// Matches the native PROCESS_POWER_THROTTLING_STATE layout. ControlMask picks which
        /// features the call governs, and StateMask says which of those are turned on.
        /// </summary>
        private struct PROCESS_POWER_THROTTLING_STATE
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }

        private const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x00000001;
        private const uint THROTTLING_VERSION = 1;
        /// <summary>
        /// Passed as the information class that selects the power throttling state in both native
        /// calls.
        /// </summary>
        private const int PROCESS_POWER_THROTTLING = 4;

        /// <summary>
        /// SetLastError = true keeps the Win32 error code of a failed call for
        /// Marshal.GetLastWin32Error, which both failure branches read.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(IntPtr hProcess, int ProcessInformationClass,
            ref PROCESS_POWER_THROTTLING_STATE ProcessInformation, int ProcessInformationSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessInformation(IntPtr hProcess, int ProcessInformationClass,
            ref PROCESS_POWER_THROTTLING_STATE ProcessInformation, int ProcessInformationSize);

        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// flag becomes the StateMask for the execution-speed bit: 1 asks Windows to throttle the
        /// process, 0 asks it not to. Because ControlMask is set, either choice overrides the
        /// system's own decision.
        /// </summary>
        public static void SetPowerThrottlingExecutionSpeed(Process process, uint flag)
        {
            try
            {
                PROCESS_POWER_THROTTLING_STATE throttlingState = new PROCESS_POWER_THROTTLING_STATE
                {
                    Version = THROTTLING_VERSION,
                    ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                    StateMask = flag
                };
                // The native call checks this size; three uint fields give 12 bytes.
                int throttlingStateSize = Marshal.SizeOf(throttlingState);

                // Reading process.Handle can throw, for example for an exited process; the catch
                // below logs that as a warning.
                if (SetProcessInformation(process.Handle, PROCESS_POWER_THROTTLING, ref throttlingState, throttlingStateSize))
                {
                    logger.Debug($"Setting process power throttling execution speed to {flag} is successful");
                }
                else
                {
                    // Get detailed error information
                    int error = Marshal.GetLastWin32Error();
                    var win32Exception = new System.ComponentModel.Win32Exception(error);

                    logger.Warn($"Failed to set power throttling state for process {process.ProcessName}, error={win32Exception.Message} ");                    
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Facing exception when setting process power throttling execution speed - {ex}");
            }
        }

        /// <summary>
        /// True only when ControlMask is exactly the execution-speed bit and StateMask is 0, i.e.
        /// throttling explicitly off. A system-managed state (both masks 0), throttling on, a
        /// failed read or an exception all give false.
        /// </summary>
        public static bool IsPowerThrottlingExecutionSpeedDisabled(Process process)
        {
            try
            {
                PROCESS_POWER_THROTTLING_STATE throttlingState = new PROCESS_POWER_THROTTLING_STATE
                {
                    Version = THROTTLING_VERSION,
                    ControlMask = PROCESS_POWER_THROTTLING_EXECUTION_SPEED
                };
                int throttlingStateSize = Marshal.SizeOf(throttlingState);

                // The native call fills throttlingState in place through the ref parameter;
                // Version must be set beforehand.
                if (GetProcessInformation(process.Handle, PROCESS_POWER_THROTTLING, ref throttlingState, throttlingStateSize))
                {
                    logger.Debug($"Reading process power throttling execution speed for process {process.ProcessName}: ControlMask={throttlingState.ControlMask}, StateMask={throttlingState.StateMask}");

                    return (throttlingState.ControlMask == PROCESS_POWER_THROTTLING_EXECUTION_SPEED && throttlingState.StateMask == 0x0);
                }
                else
                {
                    // Get detailed error information
                    int error = Marshal.GetLastWin32Error();
                    var win32Exception = new System.ComponentModel.Win32Exception(error);
                    
                    logger.Warn($"Failed to read power throttling state for process {process.ProcessName}, error={win32Exception.Message}");
                }
            }
            catch(Exception ex)
            {
                logger.Warn($"Exception when reading power throttling state - {ex}");
            }
            
            return false;
        }

        /// <summary>
        /// args appear only in the debug log. Because a failed read reports false, a read error
        /// still leads to an attempt to turn throttling off.
        /// </summary>
        public static void SetHighQoS(Process process, string[] args)
        {
            try
            {
                bool isPowerThrottlingDisabled = IsPowerThrottlingExecutionSpeedDisabled(process);

                if (!isPowerThrottlingDisabled)
                {
                    logger.Debug($"Enabling High QoS for process - {process.ProcessName} with arguments = {(args != null ? String.Join(", ", args) : "null")}");
                    // 0 clears the state bit while ControlMask keeps the execution-speed bit,
                    // telling Windows not to throttle this process.
                    SetPowerThrottlingExecutionSpeed(process, 0x0);
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Exception when enabling high QoS - {ex}");
            }
        }
    }
}
