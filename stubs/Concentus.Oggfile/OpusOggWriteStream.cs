// Replacement for the Concentus.Oggfile package (not served): a small Ogg Opus writer on the served Concentus
// encoder, written from its callers (AudioRecorderService.ConvertWavToOpus, AudioProcessor.ConvertWavToOpus).
// OpusHead and OpusTags pages, 20 ms packets, 48 kHz granule positions, Ogg page CRC (RFC 3533, RFC 7845).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Concentus.Oggfile
{
    public class OpusOggWriteStream
    {
        private const int MaxPacketBytes = 1275;

        private readonly IOpusEncoder _encoder;
        private readonly Stream _output;
        private readonly int _frameSize;
        private readonly int _channels;
        private readonly short[] _frame;
        private int _frameFill;
        private readonly List<byte[]> _pagePackets = new();
        private readonly uint _serial = (uint)Environment.TickCount;
        private uint _pageSequence;
        private long _granule;
        private int _pageSegments;

        public OpusOggWriteStream(IOpusEncoder encoder, Stream outputStream, object? fileTags = null, int inputSampleRate = 0)
        {
            _encoder = encoder;
            _output = outputStream;
            _channels = encoder.NumChannels;
            int rate = inputSampleRate == 0 ? encoder.SampleRate : inputSampleRate;
            _frameSize = rate / 50;
            _frame = new short[_frameSize * _channels];

            var head = new List<byte>(Encoding.ASCII.GetBytes("OpusHead")) { 1, (byte)_channels };
            head.AddRange(BitConverter.GetBytes((ushort)(encoder.Lookahead * 48000 / encoder.SampleRate)));
            head.AddRange(BitConverter.GetBytes((uint)rate));
            head.AddRange(new byte[] { 0, 0, 0 }); // усиление 0, схема каналов 0
            WritePage(new List<byte[]> { head.ToArray() }, 0, 0x02);

            var vendor = Encoding.UTF8.GetBytes("Concentus");
            var tags = new List<byte>(Encoding.ASCII.GetBytes("OpusTags"));
            tags.AddRange(BitConverter.GetBytes((uint)vendor.Length));
            tags.AddRange(vendor);
            tags.AddRange(BitConverter.GetBytes(0u));
            WritePage(new List<byte[]> { tags.ToArray() }, 0, 0);
        }

        public void WriteSamples(short[] data, int offset, int count)
        {
            while (count > 0)
            {
                int n = Math.Min(count, _frame.Length - _frameFill);
                Array.Copy(data, offset, _frame, _frameFill, n);
                _frameFill += n;
                offset += n;
                count -= n;
                if (_frameFill == _frame.Length)
                    EncodeFrame();
            }
        }

        public void Finish()
        {
            if (_frameFill > 0)
            {
                Array.Clear(_frame, _frameFill, _frame.Length - _frameFill);
                EncodeFrame();
            }
            WritePage(_pagePackets, _granule, 0x04);
            _pagePackets.Clear();
            _output.Flush();
        }

        private void EncodeFrame()
        {
            var packet = new byte[MaxPacketBytes];
            int len = _encoder.Encode(_frame, _frameSize, packet, packet.Length);
            Array.Resize(ref packet, len);
            _frameFill = 0;
            if (_pageSegments + len / 255 + 1 > 255) // не больше 255 сегментов на страницу
            {
                WritePage(_pagePackets, _granule, 0);
                _pagePackets.Clear();
                _pageSegments = 0;
            }
            _pagePackets.Add(packet);
            _pageSegments += len / 255 + 1;
            _granule += 960; // 20 мс при 48 кГц
        }

        private void WritePage(List<byte[]> packets, long granule, byte flags)
        {
            var lacing = new List<byte>();
            foreach (var p in packets)
            {
                for (int left = p.Length; ; left -= 255)
                {
                    lacing.Add((byte)Math.Min(left, 255));
                    if (left < 255) break;
                }
            }
            var page = new List<byte>(Encoding.ASCII.GetBytes("OggS")) { 0, flags };
            page.AddRange(BitConverter.GetBytes(granule));
            page.AddRange(BitConverter.GetBytes(_serial));
            page.AddRange(BitConverter.GetBytes(_pageSequence++));
            page.AddRange(new byte[4]); // CRC, заполняется ниже
            page.Add((byte)lacing.Count);
            page.AddRange(lacing);
            foreach (var p in packets) page.AddRange(p);
            var bytes = page.ToArray();
            BitConverter.GetBytes(Crc(bytes)).CopyTo(bytes, 22);
            _output.Write(bytes, 0, bytes.Length);
        }

        private static readonly uint[] CrcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint r = i << 24;
                for (int b = 0; b < 8; b++)
                    r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
                table[i] = r;
            }
            return table;
        }

        private static uint Crc(byte[] data)
        {
            uint crc = 0;
            foreach (byte b in data)
                crc = (crc << 8) ^ CrcTable[((crc >> 24) ^ b) & 0xFF];
            return crc;
        }
    }
}
