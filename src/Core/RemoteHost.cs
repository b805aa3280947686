using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vortice.Direct3D11;

namespace Selrivio.Core;

/// <summary>
/// Remote Screen host: the phone app connects to one TCP port (DefaultPort, which FirewallSetup
/// opens). Every message is a 4-byte big-endian length, then the RemoteMsg type byte and its
/// payload; the length counts the type byte. A connection runs:
///   host → Challenge: 16 random bytes.
///   phone → Hello, JSON {id, name} plus one of: token (from the QR), pin (typed with the IP), or
///     proof = base64 HMAC-SHA256(secret, challenge) from a paired phone.
///   A token or PIN puts the phase in Confirm until the wizard's Allow/Deny (ConfirmPairing);
///   Allow stores the phone and sends Paired, JSON {secret}. A valid proof needs no confirm.
///   host → HelloAck; phone → Status, JSON {glasses: {width, height, name} or null}.
/// Then the phone sends Ping (answered by Pong with the same bytes), RequestIDR, Input and Bye;
/// the host sends StreamStart, JSON {mime, width, height, fps, bitrate}, Video (flags byte,
/// 8-byte big-endian frame index, Annex-B access unit), StreamStop and Bye (reason text).
/// One phone streams at a time. Callbacks run on the synchronization context that created the
/// host (the UI thread).
/// </summary>
public sealed class RemoteHost
{
    public enum PhaseKind { Off, Waiting, Confirm, Connected, NoGlasses, Dropped }
    public sealed record Phase(PhaseKind Kind, string Name);

    public const int DefaultPort = 47810;

    public Action<Phase>? OnPhase;

    /// <summary>Width, height and name of the glasses on the phone.</summary>
    public Action<int, int, string?>? OnGlassesDisplay;

    public (int, int)? GlassesSize { get; private set; }

    public string CurrentPIN { get; private set; } = "";

    // A phone silent for longer than this is dropped; the app pings more often.
    private const int ReadTimeoutMs = 15000;
    private const int MaxIncoming = 64 * 1024;
    // The wizard's countdown.
    private static readonly TimeSpan PairingLifetime = TimeSpan.FromSeconds(120);

    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly object _gate = new();
    private TcpListener? _listener;
    private Session? _pending;
    private Session? _active;
    private string _token = "";
    private DateTime _pairingUntil;
    private RemoteEncoder? _encoder;
    private ulong _frameSeq;

    private sealed class Session(TcpClient client)
    {
        public readonly TcpClient Client = client;
        public readonly byte[] Nonce = RandomNumberGenerator.GetBytes(16);
        public string Id = "", Name = "";
        // Set when the host or the phone's Bye ends the connection, which is no drop.
        public volatile bool Closing;
    }

    public void StartListening()
    {
        TcpListener listener;
        lock (_gate)
        {
            if (_listener != null) return;
            try
            {
                listener = new TcpListener(IPAddress.Any, DefaultPort);
                listener.Start();
            }
            catch (SocketException e)
            {
                AppState.Log($"remote: listen on port {DefaultPort} failed: {e.Message}");
                return;
            }
            _listener = listener;
        }
        AppState.Log($"remote: listening on port {DefaultPort}");
        new Thread(() => AcceptLoop(listener)) { Name = "selrivio.remote.accept", IsBackground = true }.Start();
        SetPhase(PhaseKind.Waiting);
    }

    public void StopListening()
    {
        Session? pending, active;
        lock (_gate)
        {
            _listener?.Stop();
            _listener = null;
            pending = _pending;
            active = _active;
            _pending = _active = null;
        }
        Bye(pending, "off");
        Bye(active, "off");
        GlassesSize = null;
        SetPhase(PhaseKind.Off);
    }

    /// <summary>New QR link and PIN, both valid for PairingLifetime.</summary>
    public string NewPairingToken()
    {
        _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        CurrentPIN = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
        _pairingUntil = DateTime.UtcNow + PairingLifetime;
        string ip = LocalIPv4s() is { Count: > 0 } ips ? ips[0] : "";
        return $"selrivio://pair?host={ip}&port={DefaultPort}&token={_token}";
    }

    /// <summary>Pairing needs the wizard open: closing it ends the token and PIN and denies a
    /// phone still waiting for Allow.</summary>
    public void PairingWindowClosed()
    {
        _pairingUntil = DateTime.MinValue;
        ConfirmPairing(false);
    }

    public void ConfirmPairing(bool allow)
    {
        Session? s;
        lock (_gate) { s = _pending; _pending = null; }
        if (s == null) return;
        if (!allow)
        {
            AppState.Log($"remote: pairing with {s.Name} denied");
            Bye(s, "denied");
            SetPhase(PhaseKind.Waiting);
            return;
        }
        var device = new RemoteDevice { Id = s.Id, Name = s.Name, Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) };
        Send(s, RemoteMsg.Paired, JsonSerializer.SerializeToUtf8Bytes(new { secret = device.Secret }));
        AppState.Log($"remote: paired with {s.Name}");
        Admit(s, device);
    }

    /// <summary>Forgets a paired phone and drops it if connected.</summary>
    public void Revoke(string id)
    {
        RemoteDeviceStore.Remove(id);
        Session? s;
        lock (_gate)
        {
            s = _active?.Id == id ? _active : null;
            if (s != null) _active = null;
        }
        if (s == null) return;
        AppState.Log($"remote: {s.Name} revoked");
        Bye(s, "revoked");
        GlassesSize = null;
        SetPhase(PhaseKind.Waiting);
    }

    /// <summary>Dev-only (--dumpremotepairs): the phase a phone reporting glasses of w×h brings.</summary>
    internal void DebugReportGlasses(string name, int w, int h)
    {
        GlassesSize = (w, h);
        SetPhase(PhaseKind.Connected, name);
    }

    public static IReadOnlyList<string> LocalIPv4s() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
        .Select(a => a.Address.ToString())
        .ToList();

    // ---- streaming -------------------------------------------------------------------

    /// <summary>Creates the encoder and tells the phone what follows. Throws what the encoder
    /// throws.</summary>
    public void StartStreaming(RemoteEncoder.Config cfg)
    {
        EndStreaming(null);
        var encoder = new RemoteEncoder(cfg);
        encoder.OnEncoded = (au, key, index, _) => SendVideo(au, key, index);
        if (_active is { } s)
            Send(s, RemoteMsg.StreamStart, JsonSerializer.SerializeToUtf8Bytes(new
            {
                mime = RemoteEncoder.Mime, width = cfg.Width, height = cfg.Height, fps = cfg.Fps, bitrate = cfg.Bitrate
            }));
        _frameSeq = 0;
        _encoder = encoder;
    }

    /// <summary>Render target for the next frame; null while the encoder is behind.</summary>
    public (ID3D11RenderTargetView, int, int)? TryBeginFrame() => _encoder?.TryAcquireFrame();

    public void FrameReady() => _encoder?.SubmitFrame(_frameSeq++);

    /// <summary>Null reason: a pause before a restart; otherwise the reason the phone is told.</summary>
    public void EndStreaming(string? reason)
    {
        var encoder = Interlocked.Exchange(ref _encoder, null);
        if (encoder == null) return;
        encoder.Dispose();
        if (_active is { } s) Send(s, RemoteMsg.StreamStop, Encoding.UTF8.GetBytes(reason ?? ""));
    }

    private void SendVideo(byte[] au, bool key, ulong index)
    {
        if (_active is not { } s) return;
        var payload = new byte[9 + au.Length];
        payload[0] = key ? RemoteFlags.Keyframe : (byte)0;
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(1), index);
        au.CopyTo(payload, 9);
        Send(s, RemoteMsg.Video, payload);
    }

    // ---- connections -----------------------------------------------------------------

    private void AcceptLoop(TcpListener listener)
    {
        // Stop() ends AcceptTcpClient with an exception, which ends the loop.
        try
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(new Session(client))) { Name = "selrivio.remote.session", IsBackground = true }.Start();
            }
        }
        catch (Exception) { }
    }

    private void Serve(Session s)
    {
        try
        {
            s.Client.NoDelay = true;
            s.Client.ReceiveTimeout = ReadTimeoutMs;
            Send(s, RemoteMsg.Challenge, s.Nonce);
            var (type, payload) = Read(s);
            if (type != RemoteMsg.Hello) return;
            var hello = JsonNode.Parse(payload)!;
            s.Id = (string?)hello["id"] ?? "";
            s.Name = (string?)hello["name"] ?? "Smartphone";
            if (s.Id.Length > 0 && RemoteDeviceStore.Find(s.Id) is { } known
                && (string?)hello["proof"] is { } proof && ProofMatches(known, s.Nonce, proof))
            {
                Admit(s, known);
            }
            else if (s.Id.Length > 0 && DateTime.UtcNow < _pairingUntil
                     && ((string?)hello["token"] == _token || (string?)hello["pin"] == CurrentPIN))
            {
                Session? older;
                lock (_gate) { older = _pending; _pending = s; }
                Bye(older, "replaced");
                AppState.Log($"remote: pairing request from {s.Name}");
                SetPhase(PhaseKind.Confirm, s.Name);
            }
            else
            {
                AppState.Log($"remote: {s.Name} refused (wrong PIN or token, or not paired)");
                Bye(s, "refused");
                return;
            }
            while (true)
            {
                (type, payload) = Read(s);
                if (type == RemoteMsg.Bye) { s.Closing = true; return; }
                Handle(s, type, payload);
            }
        }
        catch (Exception e)
        {
            if (!s.Closing) AppState.Log($"remote: connection from {s.Name} lost: {e.Message}");
        }
        finally
        {
            s.Client.Close();
            bool wasPending, wasActive;
            lock (_gate)
            {
                wasPending = _pending == s;
                if (wasPending) _pending = null;
                wasActive = _active == s;
                if (wasActive) _active = null;
            }
            if (wasActive)
            {
                GlassesSize = null;
                SetPhase(s.Closing ? PhaseKind.Waiting : PhaseKind.Dropped);
            }
            else if (wasPending) SetPhase(PhaseKind.Waiting);
        }
    }

    private void Admit(Session s, RemoteDevice device)
    {
        Session? older;
        lock (_gate) { older = _active; _active = s; }
        Bye(older, "replaced");
        device.LastSeen = DateTime.Now;
        RemoteDeviceStore.Put(device);
        Send(s, RemoteMsg.HelloAck, []);
        AppState.Log($"remote: {s.Name} connected");
        // NoGlasses until the phone's first Status.
        SetPhase(PhaseKind.NoGlasses, s.Name);
    }

    private void Handle(Session s, RemoteMsg type, byte[] payload)
    {
        if (type == RemoteMsg.Ping) { Send(s, RemoteMsg.Pong, payload); return; }
        // A phone still waiting for Allow may only ping.
        if (_active != s) return;
        switch (type)
        {
            case RemoteMsg.Status:
                var glasses = JsonNode.Parse(payload)!["glasses"];
                if (glasses == null)
                {
                    GlassesSize = null;
                    SetPhase(PhaseKind.NoGlasses, s.Name);
                    break;
                }
                int w = (int)glasses["width"]!, h = (int)glasses["height"]!;
                string? name = (string?)glasses["name"];
                GlassesSize = (w, h);
                AppState.Log($"remote: {s.Name} reports glasses {w}×{h}");
                Post(() => OnGlassesDisplay?.Invoke(w, h, name));
                SetPhase(PhaseKind.Connected, s.Name);
                break;
            case RemoteMsg.RequestIDR:
                _encoder?.RequestIDR();
                break;
            case RemoteMsg.Input:
                try { RemoteInput.Apply(payload); }
                catch (Exception e) { AppState.Log("remote: input failed: " + e.Message); }
                break;
        }
    }

    private static bool ProofMatches(RemoteDevice device, byte[] nonce, string proof) =>
        CryptographicOperations.FixedTimeEquals(
            HMACSHA256.HashData(Convert.FromBase64String(device.Secret), nonce), Convert.FromBase64String(proof));

    private static (RemoteMsg, byte[]) Read(Session s)
    {
        var stream = s.Client.GetStream();
        var head = new byte[5];
        stream.ReadExactly(head);
        int length = BinaryPrimitives.ReadInt32BigEndian(head);
        if (length < 1 || length > MaxIncoming) throw new InvalidDataException($"message length {length}");
        var payload = new byte[length - 1];
        stream.ReadExactly(payload);
        return ((RemoteMsg)head[4], payload);
    }

    private static void Send(Session s, RemoteMsg type, byte[] payload)
    {
        var frame = new byte[5 + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length + 1);
        frame[4] = (byte)type;
        payload.CopyTo(frame, 5);
        // A failed write is left to the connection's reader, which reports the loss.
        try { lock (s) s.Client.GetStream().Write(frame); }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    private static void Bye(Session? s, string reason)
    {
        if (s == null) return;
        s.Closing = true;
        Send(s, RemoteMsg.Bye, Encoding.UTF8.GetBytes(reason));
        s.Client.Close();
    }

    private void SetPhase(PhaseKind kind, string name = "") => Post(() => OnPhase?.Invoke(new Phase(kind, name)));

    private void Post(Action action)
    {
        if (_ui != null) _ui.Post(_ => action(), null);
        else action();
    }
}
