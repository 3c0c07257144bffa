/*
 * Logs to stderr and to a file under ProgramData, defines the shape of a fan calibration result,
 * and provides the entry point that hosts the engine. Log resolves its file path once, when the
 * type is first used. Write sends every line through one lock: it echoes the line to stderr, then
 * appends it to the file. On the first write in each process it empties the file if it has grown
 * past 512 KB. Main runs a generic host with EngineBackgroundService registered and returns 1 if
 * the host throws, or 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorviNex;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// ---------------------------------------------------------------- Logging

namespace NorviNex
{
    public static class Log
    {
        /// <summary>
        /// One lock covers both stderr and file writes, so lines from concurrent callers don't
        /// interleave and the trim check runs only once.
        /// </summary>
        private static readonly object _gate = new();

        // Resolve the log path under ProgramData. Log no-ops on the file if the directory
        // can't be created.
        private static readonly string? _logPath = ResolveLogPath();

        private static string? ResolveLogPath()
        {
            try
            {
                var root = System.Environment.GetEnvironmentVariable("ProgramData");
                if (string.IsNullOrEmpty(root))
                {
                    // Without ProgramData, file logging is off, but Write still prints to stderr.
                    return null;
                }

                var dir = System.IO.Path.Combine(root, "TordeMex");
                System.IO.Directory.CreateDirectory(dir);
                return System.IO.Path.Combine(dir, "engine.log");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Guarded by _gate and set before the size check, so a check that fails is not retried.
        /// </summary>
        private static bool _trimChecked;

        private static void Write(string level, string msg)
        {
            var line = $"[{System.DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}] {level} {msg}";
            lock (_gate)
            {
                System.Console.Error.WriteLine(line);
                if (_logPath is null)
                {
                    return;
                }

                try
                {
                    // Once per process: clear the log if it has grown past 512 KB.
                    if (!_trimChecked)
                    {
                        _trimChecked = true;
                        try
                        {
                            var fi = new System.IO.FileInfo(_logPath);
                            // The limit is 512 * 1024 = 524288 bytes and is checked only on the
                            // first write, so the file can grow past it during a long run.
                            if (fi.Exists && fi.Length > 512 * 1024)
                            {
                                System.IO.File.WriteAllText(_logPath, "");
                            }
                        }
                        catch
                        {
                        }
                    }

                    System.IO.File.AppendAllText(_logPath, line + System.Environment.NewLine);
                }
                catch
                {
                    // Logging is best-effort — don't crash the engine if the file is locked / missing.
                }
            }
        }

        public static void Info(string msg) => Write("INFO", msg);

        public static void Warn(string msg) => Write("WARN", msg);

        /// <summary>
        /// The trailing space makes "ERR " four characters wide, matching INFO and WARN so messages
        /// line up.
        /// </summary>
        public static void Error(string msg) => Write("ERR ", msg);
    }
}

// ---------------------------------------------------------------- Diagnostics (calibration)

namespace NorviNex
{
    public sealed class CalibrateResult
    {
        public int StartDuty { get; set; }
        public int MinDuty { get; set; }
        public int StopDuty { get; set; }
        public bool DrivesFan { get; set; }
        public List<RpmPoint> RpmCurve { get; set; } = new();
        public bool Controllable { get; set; } = true;
    }
}

namespace NorviNex
{
    public static class Program
    {
        public const string PipeName = "tordemex-engine";

        public static async Task<int> Main(string[] args)
        {
            Log.Info("NorviNex starting…");

            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddHostedService<EngineBackgroundService>();
            // When launched by the Windows service manager, the host runs as the service
            // "NorviNex"; otherwise it runs as a console app.
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "NorviNex";
            });

            var host = builder.Build();

            try
            {
                await host.RunAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception's ToString includes its stack trace.
                Log.Error($"Fatal: {ex}");
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Strings keep their order, and an empty list gives an empty array.
        /// </summary>
        internal static JsonArray ToJsonArray(IReadOnlyList<string> items)
        {
            var arr = new JsonArray();
            foreach (var item in items)
            {
                arr.Add(item);
            }

            return arr;
        }
    }
}
