/*
 * Runs RemoteHost's phone pairing protocol over real loopback TCP on the default port. It covers
 * PIN and token pairing with confirm or deny, refusal of a wrong PIN, reconnection with an HMAC
 * proof until the phone is revoked, and a dropped connection. Each test instance starts a
 * listening host and stops it in Dispose, and phase changes are queued and taken in order with a
 * timeout. Two Avalonia tests go through AppState instead, to check the side-by-side format and
 * the bitrate it derives from the glasses width.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Selrivio.Core;
using Kind = Selrivio.Core.RemoteHost.PhaseKind;

namespace Selrivio.Tests;

public class RemoteHostTests : IDisposable
{
    private readonly RemoteHost _host;
    private readonly BlockingCollection<RemoteHost.Phase> _phases = new();
    /// <summary>
    /// A new id per instance, so device records left in the store by other tests never match.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString();
    private readonly string _link;

    public RemoteHostTests()
    {
        // Without a synchronization context the host calls back on its own threads, in order.
        SynchronizationContext.SetSynchronizationContext(null);
        _host = new RemoteHost { OnPhase = _phases.Add };
        _host.StartListening();
        // The first phase after listening starts is Waiting; it is consumed here so that each test
        // sees only its own phases.
        Assert.Equal(Kind.Waiting, NextPhase().Kind);
        _link = _host.NewPairingToken();
    }

    public void Dispose() => _host.StopListening();

    [Fact]
    public void PinPairingAllowedStoresThePhone()
    {
        // The Phone constructor has already sent its hello, so the host is expected to be asking
        // for confirmation.
        using var phone = new Phone(RemoteHost.DefaultPort, _id, "pin", _host.CurrentPIN);
        Assert.Equal(new RemoteHost.Phase(Kind.Confirm, "Test Phone"), NextPhase());
        _host.ConfirmPairing(true);
        // After confirmation the phone receives Paired first, then HelloAck.
        Assert.Equal(RemoteMsg.Paired, phone.Read().Item1);
        Assert.Equal(RemoteMsg.HelloAck, phone.Read().Item1);
        Assert.Equal(Kind.NoGlasses, NextPhase().Kind);
        Assert.Contains(RemoteDeviceStore.All, d => d.Id == _id);
    }

    [Fact]
    public void TokenPairingDeniedStoresNothing()
    {
        // The token is the part of the pairing link after "token=".
        using var phone = new Phone(RemoteHost.DefaultPort, _id, "token", _link.Split("token=")[1]);
        Assert.Equal(Kind.Confirm, NextPhase().Kind);
        _host.ConfirmPairing(false);
        Assert.Equal(RemoteMsg.Bye, phone.Read().Item1);
        Assert.Equal(Kind.Waiting, NextPhase().Kind);
        Assert.DoesNotContain(RemoteDeviceStore.All, d => d.Id == _id);
    }

    [Fact]
    public void WrongPinIsRefused()
    {
        // Picks a PIN that is guaranteed to differ from the current one.
        using var phone = new Phone(RemoteHost.DefaultPort, _id, "pin", _host.CurrentPIN == "000000" ? "000001" : "000000");
        var (type, payload) = phone.Read();
        Assert.Equal((RemoteMsg.Bye, "refused"), (type, Encoding.UTF8.GetString(payload)));
        // The refusal comes before any confirmation, so no phase change is queued.
        Assert.Empty(_phases);
    }

    [Fact]
    public void PairedPhoneReconnectsWithoutTokenUntilRevoked()
    {
        string secret;
        // Sending Bye ends the session cleanly, which leads back to Waiting rather than Dropped.
        using (var phone = Pair(out secret)) phone.Send(RemoteMsg.Bye, []);
        Assert.Equal(Kind.Waiting, NextPhase().Kind);
        // With the pairing window closed, reconnecting depends on the secret proof alone.
        _host.PairingWindowClosed();

        using var again = new Phone(RemoteHost.DefaultPort, _id, "proof", secret);
        Assert.Equal(RemoteMsg.HelloAck, again.Read().Item1);
        Assert.Equal(Kind.NoGlasses, NextPhase().Kind);

        _host.Revoke(_id);
        Assert.Equal(RemoteMsg.Bye, again.Read().Item1);
        Assert.Equal(Kind.Waiting, NextPhase().Kind);
        Assert.DoesNotContain(RemoteDeviceStore.All, d => d.Id == _id);
        using var revoked = new Phone(RemoteHost.DefaultPort, _id, "proof", secret);
        // After Revoke the same proof is refused.
        Assert.Equal("refused", Encoding.UTF8.GetString(revoked.Read().Item2));
    }

    [Fact]
    public void LostConnectionIsDropped()
    {
        // Disposing without sending Bye makes the host report Dropped.
        using (Pair(out _)) { }
        Assert.Equal(Kind.Dropped, NextPhase().Kind);
    }

    [AvaloniaFact]
    public void FormatFollowsTheReportedGlassesWidth()
    {
        // AppState runs its own host, which needs the port this instance was listening on.
        _host.StopListening(); // the app's own host takes the port
        var state = new AppState();
        state.RemoteScreenMode = true;
        try
        {
            using var phone = new Phone(RemoteHost.DefaultPort, _id, "pin", Pin(state));
            Until(() => state.RemotePhase.Kind == Kind.Confirm);
            state.Remote.ConfirmPairing(true);
            // These two reads consume Paired and HelloAck.
            phone.Read();
            phone.Read();
            phone.Send(RemoteMsg.Status, JsonSerializer.SerializeToUtf8Bytes(new { glasses = new { width = 3840, height = 1080 } }));
            // A 3840-wide report is expected to give format index 1 and readiness; a 1920-wide
            // report gives index 2.
            Until(() => state.SbsFormatIndex == 1 && state.RemoteReadyToStart);
            phone.Send(RemoteMsg.Status, JsonSerializer.SerializeToUtf8Bytes(new { glasses = new { width = 1920, height = 1080 } }));
            Until(() => state.SbsFormatIndex == 2);
        }
        finally { state.RemoteScreenMode = false; }
    }

    [AvaloniaFact]
    public void BitrateIsTheChosenStepOrFollowsGlassesWidth()
    {
        // Index 0 follows the width: 20 Mbit/s at 1920 and 40 Mbit/s at 3840. Index 1 gives 10
        // Mbit/s even at 3840.
        var state = new AppState { RemoteBitrateIndex = 0 };
        Assert.Equal(20000000, state.ResolvedRemoteBitrate(1920));
        Assert.Equal(40000000, state.ResolvedRemoteBitrate(3840));
        state.RemoteBitrateIndex = 1;
        Assert.Equal(10000000, state.ResolvedRemoteBitrate(3840));
    }

    private static string Pin(AppState state)
    {
        state.Remote.NewPairingToken();
        return state.Remote.CurrentPIN;
    }

    private Phone Pair(out string secret)
    {
        var phone = new Phone(RemoteHost.DefaultPort, _id, "pin", _host.CurrentPIN);
        Assert.Equal(Kind.Confirm, NextPhase().Kind);
        _host.ConfirmPairing(true);
        // The Paired payload is JSON carrying the secret that later proofs are signed with.
        secret = JsonDocument.Parse(phone.Read().Item2).RootElement.GetProperty("secret").GetString()!;
        phone.Read();
        Assert.Equal(Kind.NoGlasses, NextPhase().Kind);
        return phone;
    }

    private RemoteHost.Phase NextPhase()
    {
        Assert.True(_phases.TryTake(out var phase, 5000), "no phase change within 5 s");
        return phase!;
    }

    private static void Until(Func<bool> condition)
    {
        // AppState posts its changes to the UI thread, which this test runs on.
        for (int i = 0; i < 100 && !condition(); i++) { Thread.Sleep(50); Dispatcher.UIThread.RunJobs(); }
        Assert.True(condition());
    }

    /// <summary>The phone's side of the protocol. "proof" signs the host's challenge with the secret.</summary>
    private sealed class Phone : IDisposable
    {
        /// <summary>
        /// The 5 s receive timeout makes a missing message fail the read instead of hanging the
        /// test.
        /// </summary>
        private readonly TcpClient _client = new() { ReceiveTimeout = 5000 };

        public Phone(int port, string id, string key, string value)
        {
            _client.Connect(IPAddress.Loopback, port);
            // The host's first frame carries the nonce that a proof must sign.
            var (_, nonce) = Read();
            // The proof is the Base64 HMAC-SHA256 of the nonce, keyed with the Base64-decoded
            // secret.
            if (key == "proof") value = Convert.ToBase64String(HMACSHA256.HashData(Convert.FromBase64String(value), nonce));
            Send(RemoteMsg.Hello, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string> { ["id"] = id, ["name"] = "Test Phone", [key] = value }));
        }

        public void Send(RemoteMsg type, byte[] payload)
        {
            // A frame is a 4-byte big-endian length that counts the type byte plus the payload,
            // then the type, then the payload. For example, a 3-byte payload gives length 4 and an
            // 8-byte frame.
            var frame = new byte[5 + payload.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length + 1);
            frame[4] = (byte)type;
            payload.CopyTo(frame, 5);
            _client.GetStream().Write(frame);
        }

        public (RemoteMsg, byte[]) Read()
        {
            var head = new byte[5];
            _client.GetStream().ReadExactly(head);
            // Subtracts the type byte from the declared length to get the payload size.
            var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(head) - 1];
            _client.GetStream().ReadExactly(payload);
            return ((RemoteMsg)head[4], payload);
        }

        public void Dispose() => _client.Dispose();
    }
}
