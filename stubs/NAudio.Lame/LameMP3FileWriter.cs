// Stand-in for the NAudio.Lame package: MP3 encoding needs the native LAME library, which no served
// package provides. This class refuses with NotSupportedException, so both callers
// (AudioRecorderService.ConvertWavToMp3, AudioProcessor.ConvertWavToMp3) take the fallback they already have.
using System;
using System.IO;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : Stream
    {
        public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate, object? id3 = null)
        {
            throw new NotSupportedException("MP3 недоступен: нативная библиотека LAME не поставляется в этой сборке");
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
