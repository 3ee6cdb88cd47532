/*
 * Listens on a loopback UDP port for OSC packets and turns them into events. Start opens the
 * socket and runs a background receive loop; each datagram is parsed as a single message or as a
 * bundle whose elements are parsed recursively. Messages under /channel/1/ with a
 * /selvabex-health/ segment raise HealthValue. /channel/1/mixer/audio/volume raises LevelsChanged
 * with left and right percentages on a -54 to +6 dB scale. Other addresses containing "audio" go
 * to DebugMessage. Events fire on the background loop's thread, not the caller's.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Threading;
using LanviTec.App.Core.Runtime;

namespace LanviTec.App.Services;

/// <summary>
/// CasparCG OSC yayınını dinler (varsayılan port 6250).
/// /channel/1/mixer/audio/volume değerlerinden sol/sağ VU yüzdesi,
/// /channel/1/.../selvabex-health/ adreslerinden sağlık değerleri üretir.
/// </summary>
public class OscVuMeterService : IDisposable
{
    private UdpClient? _udpClient;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Full-scale value for engine peak samples, so a peak of 2147483647 maps to 0 dB.
    /// </summary>
    private const double Int32MaxAudio = 2147483647.0;
    /// <summary>
    /// Display range: -54 dB maps to 0% and +6 dB to 100%. Since input is clamped at 0 dB, the
    /// highest reading is (0 + 54) / 60 · 100 = 90%.
    /// </summary>
    private const double MinDb = -54.0;
    private const double MaxDb = 6.0;

    public event Action<double, double>? LevelsChanged; // Left, Right (0-100)
    public event Action<string>? DebugMessage;
    /// <summary>
    /// Carries the lower-cased id taken from the address suffix and the message's first numeric
    /// argument.
    /// </summary>
    public event Action<string, double>? HealthValue;

    /// <summary>
    /// Stops any previous socket and loop first, so calling Start again rebinds cleanly. Binding
    /// only to loopback means senders must be on the same machine. A bind failure, such as the port
    /// being in use, stops and rethrows.
    /// </summary>
    public void Start(int port = RuntimeEnvironment.DefaultOscPort)
    {
        Stop();
        try
        {
            _cts = new CancellationTokenSource();
            
            // OSC gelen paketleri dinlemek için 127.0.0.1 üzerindeki portu açıyoruz
            _udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));

            // Copied to locals so the loop keeps its own client and token even after Stop clears
            // the fields or a later Start replaces them.
            UdpClient client = _udpClient;
            CancellationToken token = _cts.Token;
            Task.Run(() => ListenLoopAsync(client, token));
        }
        catch
        {
            Stop();
            throw;
        }
    }

    /// <summary>
    /// Cancelling makes a pending ReceiveAsync throw OperationCanceledException, and closing the
    /// socket leads to ObjectDisposedException; either one ends the loop.
    /// </summary>
    public void Stop()
    {
        try
        {
            _cts?.Cancel();
            _udpClient?.Close();
            _udpClient?.Dispose();
        }
        catch { }

        _udpClient = null;
        _cts = null;
    }

    /// <summary>
    /// Every successful receive resets the error count. After more than three consecutive failures,
    /// including exceptions thrown while parsing, it backs off 50 ms per error up to 1 s, so the
    /// fifth failure waits 250 ms.
    /// </summary>
    private async Task ListenLoopAsync(UdpClient client, CancellationToken token)
    {
        int consecutiveErrors = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult result = await client.ReceiveAsync(token);
                consecutiveErrors = 0;
                ParsePacket(result.Buffer);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch
            {
                // Bozuk paket / geçici hata - devam et
                consecutiveErrors++;
                if (consecutiveErrors > 3)
                {
                    try { await Task.Delay(Math.Min(1000, consecutiveErrors * 50), token); } catch { break; }
                }
            }
        }
    }

    // Basitçe OSC paketini ayrıştırıyoruz
    private void ParsePacket(byte[] data)
    {
        // Shorter than one padded OSC string, so nothing can be read.
        if (data.Length < 4) return;

        int index = 0;
        string address = ReadOscString(data, ref index);

        if (address == "#bundle")
        {
            // OSC bundle formatını destekliyoruz
            ParseBundle(data, index);
            return;
        }

        ParseMessage(data, address, index);
    }

    /// <summary>
    /// Skips the 8-byte time tag after "#bundle". Each element is a big-endian size followed by
    /// that many bytes, parsed as its own packet. A non-positive or overrunning size ends the
    /// bundle.
    /// </summary>
    private void ParseBundle(byte[] data, int index)
    {
        index += 8; // skip time tag
        while (index + 4 <= data.Length)
        {
            int size = ReadInt32(data, ref index);
            if (size <= 0 || index + size > data.Length) break;

            byte[] element = new byte[size];
            Buffer.BlockCopy(data, index, element, 0, size);
            index += size;
            
            ParsePacket(element);
        }
    }

    private void ParseMessage(byte[] data, string address, int index)
    {
        if (string.IsNullOrWhiteSpace(address)) return;

        // Only f, i and d tags add values, and s arguments are skipped, so args holds numbers in
        // order. A message with no numeric argument is dropped below.
        string tags = ReadOscString(data, ref index);
        List<double> args = new List<double>();

        // OSC Tags sırasıyla argümanları okuyoruz
        foreach (char tag in tags.TrimStart(','))
        {
            switch (tag)
            {
                case 'f':
                    args.Add(ReadFloat(data, ref index));
                    break;
                case 'i':
                    args.Add(ReadInt32(data, ref index));
                    break;
                case 'd':
                    args.Add(ReadDouble(data, ref index));
                    break;
                case 's':
                    ReadOscString(data, ref index); // Stringi atla
                    break;
            }
        }

        if (args.Count == 0) return;

        // Sağlık OSC:
        // /channel/1/selvabex-health/<id> value
        string lower = address.ToLowerInvariant();
        // The address is lower-cased first, so ids arrive lower-case:
        // /channel/1/stage/selvabex-health/CPU yields id "cpu".
        int healthIndex = lower.IndexOf("/selvabex-health/", StringComparison.Ordinal);

        if (healthIndex >= 0 && lower.StartsWith("/channel/1/", StringComparison.Ordinal))
        {
            var id = lower.Substring(healthIndex + "/selvabex-health/".Length);
            HealthValue?.Invoke(id, args[0]);
            return;
        }

        // Audio Meter OSC
        if (lower == "/channel/1/mixer/audio/volume")
        {
            // Even-indexed arguments feed left and odd ones right, each keeping the largest
            // absolute value. Args 0.1, -0.5, 0.3, 0.2 give L 0.3 and R 0.5, and a single argument
            // feeds both sides.
            double maxL = 0, maxR = 0;
            for (int i = 0; i < args.Count; i++)
            {
                double val = Math.Abs(args[i]);
                if (i % 2 == 0) maxL = Math.Max(maxL, val);
                else maxR = Math.Max(maxR, val);
            }
            if (args.Count == 1) maxR = maxL;

            double l = NormalizeEngineAudioPeakToVuPercent(maxL);
            double r = NormalizeEngineAudioPeakToVuPercent(maxR);
            LevelsChanged?.Invoke(l, r);
            return;
        }

        // Diğer audio paketleri debug mesajı olarak iletilir.
        if (lower.Contains("audio"))
        {
            DebugMessage?.Invoke(address + " = " + string.Join(", ", args));
        }
    }

    /// <summary>
    /// A value of 2147483647 / 2 gives 0.5, 20·log10(0.5) ≈ -6.02 dB, and (47.98 / 60) · 100 ≈ 80%.
    /// A value like 0.5 divides to about 2.3e-10, clamps to -54 dB and reads 0%.
    /// </summary>
    private double NormalizeEngineAudioPeakToVuPercent(double value)
    {
        if (value <= 0)
        {
            return 0;
        }

        double normalized = value / Int32MaxAudio;
        if (normalized <= 0)
        {
            return 0;
        }

        if (normalized > 1.0)
        {
            normalized = 1.0;
        }

        double db = 20.0 * Math.Log10(normalized);
        if (double.IsNaN(db) || double.IsInfinity(db))
        {
            return 0;
        }

        if (db < MinDb) db = MinDb;
        if (db > MaxDb) db = MaxDb;

        double percent = ((db - MinDb) / (MaxDb - MinDb)) * 100.0;
        return Clamp(percent);
    }

    private double Clamp(double value)
    {
        if (value < 0) return 0;
        if (value > 100) return 100;
        return value;
    }

    // OSC Okuma Yardımcıları
    private string ReadOscString(byte[] data, ref int index)
    {
        // Reads up to the null byte, skips it and pads to a 4-byte boundary. "/abc" stops at index
        // 4, steps to 5, then pads to 8, because the terminator needs its own word.
        int start = index;
        while (index < data.Length && data[index] != 0) index++;
        string str = Encoding.UTF8.GetString(data, start, index - start);
        index++; // Null terminator
        while (index % 4 != 0 && index < data.Length) index++; // Pad to 4 bytes
        return str;
    }

    private int ReadInt32(byte[] data, ref int index)
    {
        // Big-endian as OSC specifies, with no bounds check. A truncated packet throws
        // IndexOutOfRangeException, which the receive loop counts as an error.
        int result = (data[index] << 24) | (data[index + 1] << 16) | (data[index + 2] << 8) | data[index + 3];
        index += 4;
        return result;
    }

    private float ReadFloat(byte[] data, ref int index)
    {
        // Reverses the big-endian wire bytes before BitConverter, which reads in the host's byte
        // order, assumed little-endian here.
        byte[] bytes = new byte[] { data[index + 3], data[index + 2], data[index + 1], data[index] };
        index += 4;
        return BitConverter.ToSingle(bytes, 0);
    }

    private double ReadDouble(byte[] data, ref int index)
    {
        byte[] bytes = new byte[] { data[index + 7], data[index + 6], data[index + 5], data[index + 4], data[index + 3], data[index + 2], data[index + 1], data[index] };
        index += 8;
        return BitConverter.ToDouble(bytes, 0);
    }

    public void Dispose()
    {
        Stop();
    }
}
