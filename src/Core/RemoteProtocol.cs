namespace Selrivio.Core
{
    /// <summary>1-byte message type leading every remote data-channel message.</summary>
    public enum RemoteMsg : byte
    {
        /// <summary>
        /// These are the wire bytes both peers read, so never renumber a member.
        /// </summary>
        Challenge = 0x00, Hello = 0x01, HelloAck = 0x02, Paired = 0x03,
        StreamStart = 0x10, Video = 0x11, StreamStop = 0x12,
        Status = 0x13, Audio = 0x14,
        Stat = 0x20,
        RequestIDR = 0x21,
        Input = 0x30,
        Ping = 0x40, Pong = 0x41,
        Bye = 0x50
    }

    /// <summary>Video frame header flags.</summary>
    public static class RemoteFlags
    {
        /// <summary>
        /// Each flag is a distinct single bit so flags can be ORed together.
        /// </summary>
        public const byte Keyframe = 0x01;
        public const byte Json = 0x02;

        /// <summary>Payload encrypted.</summary>
        public const byte Encrypted = 0x04;
    }
}
