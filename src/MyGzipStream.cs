/*
 * Wraps a GZipStream with length-prefixed helpers: ints in BitConverter order, strings as a byte
 * count plus UTF-8, and byte arrays as a count plus raw bytes. Reads must mirror writes in order,
 * and the mode passed in decides whether the read or write half can be used.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace cRPGLauncher {
	internal class MyGzipStream {
		private GZipStream _baseStream;
		public MyGzipStream(Stream stream, CompressionMode mode) {
			_baseStream = new GZipStream(stream, mode);
		}

		public void Close() {
			_baseStream.Close();
		}

		public void WriteInt(int value) {
			_baseStream.Write(BitConverter.GetBytes(value), 0, 4);
		}

		public void WriteUInt(uint value) {
			_baseStream.Write(BitConverter.GetBytes(value), 0, 4);
		}

		public void WriteString(string value) {
			byte[] valueBytes = Encoding.UTF8.GetBytes(value);
			WriteInt(valueBytes.Length);
			_baseStream.Write(valueBytes, 0, valueBytes.Length);
		}

		public void WriteBytes(byte[] value) {
			WriteInt(value.Length);
			_baseStream.Write(value, 0, value.Length);
		}

		/// <summary>
		/// Reads until the buffer is full or the stream ends, since Read may return fewer bytes.
		/// </summary>
		private void ReadFully(byte[] buffer) {
			int offset = 0, count;
			while (offset < buffer.Length && (count = _baseStream.Read(buffer, offset, buffer.Length - offset)) > 0)
				offset += count;
		}

		/// <summary>
		/// If the stream ends early, the missing bytes stay zero, so a truncated int decodes
		/// without error.
		/// </summary>
		public int ReadInt() {
			byte[] valueBytes = new byte[4];
			ReadFully(valueBytes);
			return BitConverter.ToInt32(valueBytes, 0);
		}

		public uint ReadUInt() {
			byte[] valueBytes = new byte[4];
			ReadFully(valueBytes);
			return BitConverter.ToUInt32(valueBytes, 0);
		}

		public string ReadString() {
			int length = ReadInt();
			byte[] valueBytes = new byte[length];
			ReadFully(valueBytes);
			return Encoding.UTF8.GetString(valueBytes);
		}

		public byte[] ReadBytes() {
			int length = ReadInt();
			byte[] bytes = new byte[length];
			ReadFully(bytes);
			return bytes;
		}
	}
}
