/*
 * Reads and writes UTF-16 strings on a stream. Each string is preceded by a two-byte big-endian
 * byte length, so one message holds at most 65535 bytes.
 */
using System;
using System.IO;
using System.Text;

namespace DalvoDex.overlay.pipe
{
	public class StreamString
	{
		private Stream ioStream;
		private UnicodeEncoding streamEncoding;

		public StreamString(Stream ioStream)
		{
			this.ioStream = ioStream;
			streamEncoding = new UnicodeEncoding();
		}

		public string ReadString()
		{
			// At end of stream ReadByte returns -1, which gives a negative length and an exception
			// when the buffer is created.
			int len = ioStream.ReadByte() * 256;
			len += ioStream.ReadByte();
			byte[] inBuffer = new byte[len];
			// A long string may arrive in several chunks: read until the count is filled.
			int readLen = 0;
			while (readLen < len)
			{
				int n = ioStream.Read(inBuffer, readLen, len - readLen);
				if (n == 0) break;
				readLen += n;
			}

			return streamEncoding.GetString(inBuffer);
		}

		public int WriteString(string outString)
		{
			byte[] outBuffer = streamEncoding.GetBytes(outString);
			int len = outBuffer.Length;
			// Longer text is cut to 65535 bytes, but the return value still gives the full encoded
			// size plus the 2 prefix bytes.
			if (len > UInt16.MaxValue)
			{
				len = UInt16.MaxValue;
			}
			ioStream.WriteByte((byte)(len / 256));
			ioStream.WriteByte((byte)(len & 255));
			ioStream.Write(outBuffer, 0, len);
			ioStream.Flush();

			return outBuffer.Length + 2;
		}
	}
}
