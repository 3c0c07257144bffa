using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NorviNex.Smart.Tune
{
    /// Outcome of an attempt to stop the grid-coarse workload helper before the
    /// installer replaces its binary. Only "terminated" is a clean outcome.
    ///  - "terminated"  : TerminateProcess succeeded.
    ///  - "alreadyGone" : the process could not be opened or had already exited.
    ///  - "failed"      : TerminateProcess failed or the attempt threw.
    ///  - "notVerified" : the PID could not be established as the helper we expect.
    ///    This covers a wrong or unreadable image path, a process created before
    ///    notBefore, session 0, a non-positive PID or a non-Windows platform.
    public readonly record struct HelperTerminateResult(string Outcome, string Why)
    {
        public bool Terminated => Outcome == "terminated";
    }

    /// Pure verification policy for the termination PID. It is kept apart so the
    /// safety rule is testable without OpenProcess/TerminateProcess. Paths are
    /// compared case-insensitively, because Windows image paths are case-insensitive.
    public static class HelperVerifier
    {
        /// `imagePath` is the process's REAL Win32 path, not a caller-supplied arg.
        /// Returns the notVerified reason, or null when all checks pass.
        public static string Check(string imagePath, string expectedPath,
            long creationEpochMs, long notBeforeEpochMs, uint sessionId)
        {
            // A null or empty path on either side fails the check before any normalisation.
            if (string.IsNullOrEmpty(imagePath) || string.IsNullOrEmpty(expectedPath)) return "path";
            string got, want;
            // GetFullPath normalises relative segments and separators before the compare. An
            // invalid path throws, and that is reported as "path".
            try { got = Path.GetFullPath(imagePath); want = Path.GetFullPath(expectedPath); }
            catch { return "path"; }
            if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase)) return "path";
            // Rejects a process that started before notBeforeEpochMs, so an older process now
            // holding the same PID is not killed.
            if (creationEpochMs < notBeforeEpochMs) return "time";
            // Session 0 is the services session, and it is also what we get when the
            // session could not be read. A helper there is not one we can claim to own.
            if (sessionId == 0) return "session";
            return null;
        }

        /// Where the bundled helper sits: "<engine dir>/tordemex-load.exe".
        public static string ExpectedPath()
        {
            string exeDir = null;
            // Environment.ProcessPath may be null or throw. Either way the base directory is used
            // instead.
            try { exeDir = Path.GetDirectoryName(Environment.ProcessPath); } catch { }
            return Path.Combine(exeDir ?? AppContext.BaseDirectory, "tordemex-load.exe");
        }
    }

    /// Real OpenProcess/TerminateProcess shell.
    public sealed class Win32HelperTerminator : IHelperTerminator
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct FILETIME
        {
            public uint Low;
            public uint High;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        private const uint PROCESS_TERMINATE = 0x0001;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint SYNCHRONIZE = 0x00100000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process,
            uint flags, StringBuilder name, ref uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(IntPtr process, out FILETIME creation,
            out FILETIME exit, out FILETIME kernel, out FILETIME user);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ProcessIdToSessionId(uint pid, out uint session);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        private const uint STILL_ACTIVE = 259;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public HelperTerminateResult TryTerminate(int pid, string expectedPath,
            long notBeforeEpochMs)
        {
            // A zero or negative PID is rejected before any OS call is made.
            if (pid <= 0) return new HelperTerminateResult("notVerified", "pid");
            if (!OperatingSystem.IsWindows())
                return new HelperTerminateResult("notVerified", "platform");

            IntPtr h = IntPtr.Zero;
            try
            {
                // Query rights cover the exit code, image name and times. Any open failure,
                // including denied access, is reported as alreadyGone.
                h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_TERMINATE | SYNCHRONIZE, false, pid);
                if (h == IntPtr.Zero)
                    return new HelperTerminateResult("alreadyGone",
                        $"open failed ({Marshal.GetLastWin32Error()})");
                // If GetExitCodeProcess itself fails, the process is still verified rather than
                // treated as gone.
                if (GetExitCodeProcess(h, out uint code) && code != STILL_ACTIVE)
                    return new HelperTerminateResult("alreadyGone", $"exit code {code}");

                var path = new StringBuilder(1024);
                // On input, size is the buffer capacity in characters. On success it holds the
                // characters written, without the terminator. A path longer than 1024 makes the
                // call fail, leaves imagePath null, and Check returns "path".
                uint size = (uint)path.Capacity;
                string imagePath = QueryFullProcessImageNameW(h, 0, path, ref size)
                    ? path.ToString(0, (int)size) : null;

                // Stays 0 when GetProcessTimes fails. That is earlier than any positive notBefore,
                // so Check returns "time".
                long creation = 0;
                // The two 32-bit halves form 100-ns ticks since 1601, which are then converted to
                // Unix milliseconds.
                if (GetProcessTimes(h, out var ct, out _, out _, out _))
                    creation = DateTimeOffset.FromFileTime(((long)ct.High << 32) | ct.Low)
                        .ToUnixTimeMilliseconds();

                // A failed lookup reads as session 0, which Check rejects.
                uint session = ProcessIdToSessionId((uint)pid, out var s) ? s : 0;

                var why = HelperVerifier.Check(imagePath, expectedPath, creation,
                    notBeforeEpochMs, session);
                if (why != null) return new HelperTerminateResult("notVerified", why);

                return TerminateProcess(h, 1)
                    ? new HelperTerminateResult("terminated", null)
                    : new HelperTerminateResult("failed",
                        $"TerminateProcess ({Marshal.GetLastWin32Error()})");
            }
            catch (Exception e)
            {
                return new HelperTerminateResult("failed", e.GetType().Name);
            }
            finally
            {
                // The handle is closed on every path, including early returns and exceptions.
                if (h != IntPtr.Zero) CloseHandle(h);
            }
        }
    }
}
