/*
 * Serves control commands over a local named pipe. Start launches several concurrent accept loops,
 * and each loop waits for one client and then reads newline-terminated JSON requests until that
 * client leaves. Each line is parsed into a ControlRequest and passed to the handler given at
 * construction, and the ControlResponse is written back as one JSON line carrying the request's
 * Id. Malformed lines and handler exceptions become error replies and the connection stays open,
 * while end of stream or an oversized line ends the session. Dispose cancels the shared token that
 * every loop watches.
 */
using System.IO.Pipes;
using System.Text.Json;
using LanviTec.App.Core.Logging;

namespace LanviTec.App.Core.Remote;

/// <summary>
/// JSON satır protokolüyle kanal komutlarını alan isimli boru sunucusu.
/// Güvenlik: geçerli kullanıcı okuma/yazma, SYSTEM tam denetim,
/// Administrators okuma/yazma, Ağ reddedilir.
/// </summary>
public sealed class ControlPipeServer : IDisposable
{
    /// <summary>
    /// Used both as the number of accept loops and as the instance limit given to each pipe, so up
    /// to four clients can be connected at once.
    /// </summary>
    const int MaxInstances = 4;
    readonly string _pipeName;
    /// <summary>
    /// May be invoked from several connections at the same time, so it must tolerate parallel
    /// calls; the Id it sets on its response is overwritten with the request's Id.
    /// </summary>
    readonly Func<ControlRequest, Task<ControlResponse>> _handler;
    readonly CancellationTokenSource _cts = new();

    public ControlPipeServer(string pipeName, Func<ControlRequest, Task<ControlResponse>> handler)
    {
        _pipeName = pipeName;
        _handler = handler;
    }

    public string PipeName => _pipeName;

    public void Start()
    {
        // The loop tasks are not kept; each loop catches and logs its own errors, and only
        // cancellation ends it.
        for (var i = 0; i < MaxInstances; i++)
            _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
        AppLog.Info($"Kontrol kanalı açıldı: {_pipeName}");
    }

    /// <summary>
    /// Builds the Windows ACL for every pipe instance: the current user gets read/write, attribute
    /// access and the right to create further instances, LocalSystem gets full control, and the
    /// local Administrators group gets read/write.
    /// </summary>
    PipeSecurity CreateSecurity()
    {
        var security = new PipeSecurity();
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User;
        if (sid != null)
            security.AddAccessRule(new PipeAccessRule(sid,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions,
                System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        // The Network SID is denied, so clients connecting from other machines are refused even if
        // they belong to an allowed group.
        security.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        return security;
    }

    async Task AcceptLoopAsync(CancellationToken token)
    {
        // Each pass serves one client; once its session ends, the instance is disposed and the
        // next pass creates a new one.
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // A fresh instance with its own security descriptor is created for every
                // connection and disposed in the finally block, so one broken client never leaves
                // a pipe in use.
                // Pipe ACLs are Windows' own; elsewhere the pipe is a socket file of this user.
                pipe = !OperatingSystem.IsWindows()
                    ? new NamedPipeServerStream(_pipeName, PipeDirection.InOut, MaxInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536)
                    : NamedPipeServerStreamAcl.Create(
                    _pipeName,
                    PipeDirection.InOut,
                    MaxInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    inBufferSize: 65536,
                    outBufferSize: 65536,
                    pipeSecurity: CreateSecurity());
                // When the token is cancelled this throws OperationCanceledException, which leaves
                // the loop through the catch below.
                await pipe.WaitForConnectionAsync(token);
                await ServeAsync(pipe, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                AppLog.Warn(ex, "Kontrol kanalı bağlantısı hata verdi.");
                // Pausing one second after a failure keeps a repeating error, such as pipe
                // creation failing, from spinning the loop; a cancelled delay ends the loop.
                try { await Task.Delay(1000, token); } catch { break; }
            }
            finally
            {
                try { pipe?.Dispose(); } catch { }
            }
        }
    }

    async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        // Reader and writer both use UTF-8 without a BOM and leaveOpen, so disposing them leaves
        // the pipe itself to the finally block in the accept loop.
        using var reader = new StreamReader(pipe, new System.Text.UTF8Encoding(false),
            detectEncodingFromByteOrderMarks: false, bufferSize: 65536, leaveOpen: true);
        using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false),
            bufferSize: 65536, leaveOpen: true) { NewLine = "\n", AutoFlush = false };

        while (pipe.IsConnected && !token.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(token);
            // Null means the client closed its end; a line longer than MaxLineLength also ends the
            // session without any reply.
            if (line == null || line.Length > ControlProtocol.MaxLineLength) break;

            ControlRequest? request = null;
            try { request = JsonSerializer.Deserialize<ControlRequest>(line, ControlProtocol.Json); }
            catch { /* bozuk JSON → hatalı cevap */ }

            ControlResponse response;
            // A JSON error leaves request null; null or a blank Komut gets an error reply whose Id
            // is 0 unless a request was parsed.
            if (request == null || string.IsNullOrWhiteSpace(request.Komut))
                response = ControlResponse.Hatali(request?.Id ?? 0, "Geçersiz istek.");
            else
            {
                try
                {
                    response = await _handler(request);
                    // Replacing the Id lets the client match each reply to its request, whatever
                    // Id the handler used.
                    response.Id = request.Id;
                }
                catch (Exception ex)
                {
                    AppLog.Error(ex, $"Kontrol kanalı komutu hata verdi: {request.Komut}");
                    // The exception message is sent back to the client as Hata.
                    response = ControlResponse.Hatali(request.Id, ex.Message);
                }
            }

            await writer.WriteLineAsync(JsonSerializer.Serialize(response, ControlProtocol.Json));
            // AutoFlush is off, so this flush is what sends each reply; without it the client
            // would wait on a buffered response.
            await writer.FlushAsync();
        }
    }

    public void Dispose()
    {
        // Only signals cancellation; each loop then closes its own pipe in its finally block.
        try { _cts.Cancel(); } catch { }
    }
}
