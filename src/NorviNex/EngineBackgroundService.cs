using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace NorviNex
{
    /// <summary>
    /// Host + named-pipe server (no network). Spawns the <see cref="ControlLoop"/> and
    /// <see cref="Watchdog"/>, then serves pipe clients one at a time through a <see cref="PipeSession"/>.
    /// Service Stop and Dispose both funnel to one handler that reverts all channels to BIOS, stops the
    /// watchdog, and disposes the HAL.
    /// </summary>
    internal sealed class EngineBackgroundService : BackgroundService
    {
        Hal _hal;
        ControlLoop _loop;
        Watchdog _watchdog;
        /// <summary>
        /// Callbacks from the HAL and watchdog run on other threads; they read this field, and it
        /// is null when no client is connected, so their events are dropped.
        /// </summary>
        volatile PipeSession _session;
        /// <summary>
        /// The exchange lets the shutdown body run only once, whichever of StopAsync, Dispose or a
        /// repeat call gets there first.
        /// </summary>
        int _shuttingDown; // 0/1, Interlocked — single-shot shutdown guard
        CancellationTokenSource _stopRequested;
        readonly IHostApplicationLifetime _lifetime;

        public EngineBackgroundService(IHostApplicationLifetime lifetime) => _lifetime = lifetime;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _hal = new Hal();

            // Conflict notices from the HAL are forwarded to the connected client as a "conflict" event.
            _hal.OnConflict = (control, detail) =>
            {
                _session?.TryEmit(new JsonObject
                {
                    ["id"] = null,
                    ["event"] = "conflict",
                    ["control"] = control,
                    ["detail"] = detail,
                });
            };

            _hal.Open();

            _loop = new ControlLoop(_hal);
            _watchdog = new Watchdog(_hal, () => _loop.LoopAgeMs, OnFailsafe);
            _watchdog.Configure(5000, false);

            _loop.Start();
            _watchdog.Start();

            // The linked source lets a pipe shutdown request end the accept loop without the
            // host's stopping token.
            _stopRequested = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            try
            {
                await PipeServerLoopAsync(_stopRequested.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { /* normal stop */ }
            catch (Exception ex)
            {
                // Don't kill the service; log the fault and end the loop.
                Log.Error($"Pipe server loop fatal: {ex}");
            }
        }

        /// <summary>SCM stop path.</summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Channels are reverted before the base stop waits for ExecuteAsync, so fans go back
            // to BIOS even if the wait times out.
            Shutdown("stop");
            await base.StopAsync(cancellationToken).ConfigureAwait(false);
        }

        public override void Dispose()
        {
            Shutdown("dispose");
            base.Dispose();
        }

        /// <summary>Accept loop: create a listening pipe → wait for a client → spawn a session →
        /// await its finish → repeat until shutdown.</summary>
        async Task PipeServerLoopAsync(CancellationToken ct)
        {
            bool hardeningLogged = false;
            // Sessions are served strictly one after another; with maxInstances 1, no second
            // client can connect meanwhile.
            while (_shuttingDown == 0 && !ct.IsCancellationRequested) // loop until shutdown
            {
                NamedPipeServerStream server;
                try
                {
                    server = CreateServerStream(out bool hardenedAcl);
                    // The ACL outcome is logged once, not on every reconnect.
                    if (!hardeningLogged)
                    {
                        hardeningLogged = true;
                        if (hardenedAcl)
                            Log.Info("Pipe DACL: HARDENED ACL applied — granting Users / Authenticated Users / Interactive connect " +
                                     "(ReadWrite|CreateNewInstance); Full for LocalSystem + Administrators; no remote/anonymous. The non-elevated GUI can connect.");
                        else
                            Log.Warn("Pipe DACL: FELL BACK to the DEFAULT pipe DACL (hardened ACL build failed). A non-elevated GUI may be UNABLE to connect to this service's pipe.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Pipe create failed: {ex.Message}");
                    // After a failed create, the loop retries every 500 ms. A cancellation here
                    // throws out to ExecuteAsync, which treats it as a normal stop.
                    await Task.Delay(500, ct).ConfigureAwait(false);
                    continue;
                }

                Log.Info("Pipe listening on \\\\.\\pipe\\tordemex-engine");
                try
                {
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    await server.DisposeAsync().ConfigureAwait(false);
                    break;
                }
                catch (Exception ex)
                {
                    // Client hung up mid-accept etc. — drop the instance, take the next one.
                    Log.Warn($"WaitForConnection: {ex.Message}");
                    await server.DisposeAsync().ConfigureAwait(false);
                    continue;
                }

                Log.Info("Pipe client connected.");
                var session = new PipeSession(server, _hal, _loop, _watchdog, RequestShutdown);
                // The session is published before the watchdog is told a client is connected, so a
                // failsafe raised from then on can reach it.
                _session = session;
                _watchdog.SetConnected(true);
                try
                {
                    await session.RunAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex) { Log.Warn($"Session error: {ex.Message}"); }
                // The session is cleared before the pipe is disposed so no event is written to a
                // closed stream.
                _session = null;
                _watchdog.SetConnected(false);
                await server.DisposeAsync().ConfigureAwait(false);
                Log.Info("Pipe client disconnected.");
            }
        }

        static NamedPipeServerStream CreateServerStream(out bool hardenedAcl)
        {
            // The hardened DACL is only built on Windows. Elsewhere, or if building it throws, the
            // default pipe security is used.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    var pipe = CreateSecuredServerStream(
                        PipeDirection.InOut,
                        maxInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    hardenedAcl = true;
                    return pipe;
                }
                catch (Exception ex)
                {
                    Log.Warn("Pipe ACL setup failed, using default DACL: " + ex.Message);
                }
            }

            hardenedAcl = false;
            return new NamedPipeServerStream(
                Program.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        static NamedPipeServerStream CreateSecuredServerStream(
            PipeDirection direction,
            int maxInstances,
            PipeTransmissionMode mode,
            PipeOptions options)
        {
            var security = BuildPipeSecurity();
            return NamedPipeServerStreamAcl.Create(
                Program.PipeName,
                direction,
                maxInstances,
                mode,
                options,
                inBufferSize: 0,
                outBufferSize: 0,
                pipeSecurity: security,
                inheritability: System.IO.HandleInheritability.None);
        }

        /// <summary>
        /// Hardened pipe DACL: the Windows service runs as LocalSystem while TordeMex runs as the signed-in user,
        /// so the default ACL (Administrators + SYSTEM only) denies normal client connects. Grant connect
        /// rights to users / interactive users / authenticated users (not Everyone/remote), plus SYSTEM and
        /// Administrators full control for the service and local elevation.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        static PipeSecurity BuildPipeSecurity()
        {
            var pipeSecurity = new PipeSecurity();

            // Non-elevated GUI runs as the signed-in user; service runs as LocalSystem.
            // ReadWrite | CreateNewInstance | attributes + ReadPermissions so the GUI can open the pipe.
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // Users, authenticated users and interactive users get the same connect rights.
            // Without them, a non-elevated client is refused by the default DACL.
            pipeSecurity.AddAccessRule(new PipeAccessRule(users,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));

            var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            pipeSecurity.AddAccessRule(new PipeAccessRule(authenticatedUsers,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));

            // Interactive desktop users.
            var interactive = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
            pipeSecurity.AddAccessRule(new PipeAccessRule(interactive,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));

            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            // LocalSystem and Administrators keep full control so the service and elevated tools
            // can manage the pipe.
            pipeSecurity.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));

            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            pipeSecurity.AddAccessRule(new PipeAccessRule(admins, PipeAccessRights.FullControl, AccessControlType.Allow));

            // Explicitly deny remote (network) and anonymous callers.
            var network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
            // In canonical ACL order, deny entries are checked before allows, so a network or
            // anonymous caller stays refused even when also covered by a group above.
            pipeSecurity.AddAccessRule(new PipeAccessRule(network, PipeAccessRights.FullControl, AccessControlType.Deny));

            var anonymous = new SecurityIdentifier(WellKnownSidType.AnonymousSid, null);
            pipeSecurity.AddAccessRule(new PipeAccessRule(anonymous, PipeAccessRights.FullControl, AccessControlType.Deny));

            return pipeSecurity;
        }

        void OnFailsafe(string reason, IReadOnlyList<string> reverted)
        {
            _session?.TryEmit(new JsonObject
            {
                ["id"] = null,
                ["event"] = "failsafe",
                ["reason"] = reason,
                ["reverted"] = Program.ToJsonArray(reverted),
            });
        }

        /// <summary>A dispatched <c>shutdown</c> request: revert all channels to BIOS and report it,
        /// then stop the pipe server.</summary>
        internal void RequestShutdown()
        {
            // The revert result is reported to the client before the host is asked to stop.
            try { OnFailsafe("shutdown", _loop.RevertAllToBios()); }
            catch (Exception ex) { Log.Warn("Shutdown revert failed: " + ex.Message); }
            // A failure here is swallowed so the request never throws back into the session that
            // dispatched it.
            try { _stopRequested?.Cancel(); _lifetime.StopApplication(); } catch { }
        }

        void Shutdown(string reason)
        {
            if (Interlocked.Exchange(ref _shuttingDown, 1) != 0) return; // idempotent: stop and dispose may both fire
            Log.Info($"Shutdown ({reason}).");
            try { _loop?.RevertAllToBios(); }
            catch (Exception ex) { Log.Warn("Revert failed: " + ex.Message); }
            // The cancel comes before DisposeAll because disposing the source first would make a
            // later Cancel throw.
            try { _stopRequested?.Cancel(); } catch { } // end the accept loop before its token source is disposed
            DisposeAll();
        }

        void DisposeAll()
        {
            // The watchdog is disposed first and the HAL last, so nothing still running calls into
            // an already disposed HAL.
            try { _watchdog?.Dispose(); } catch { }
            try { _loop?.Dispose(); } catch { }
            try { _hal?.Dispose(); } catch { }
            try { _stopRequested?.Dispose(); } catch { }
        }
    }
}
