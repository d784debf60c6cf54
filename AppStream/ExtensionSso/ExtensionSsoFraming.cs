using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AppStream.ExtensionSso
{
	/// <summary>
	/// Message framing on both sides of the relay: native messaging towards the browser (4-byte little-endian length,
	/// then UTF-8 JSON) and one JSON message per line on the client pipe.
	/// </summary>
	public static class ExtensionSsoFraming
	{
		/// <summary>Largest frame or line accepted or sent; the browser accepts at most 1 MB from a native host.</summary>
		public const int MaxMessageBytes = 1024 * 1024;

		/// <summary>Reads one native-messaging frame; null when the stream ends before a header.</summary>
		public static string ReadFrame(Stream stream)
		{
			byte[] header = new byte[4];
			int headerRead = ReadFully(stream, header);
			// Zero header bytes means the stream ended cleanly between frames; a partial header is
			// an error.
			if (headerRead == 0)
			{
				return null;
			}
			if (headerRead < header.Length)
			{
				throw new InvalidDataException("truncated_header");
			}
			// The header is always little-endian; on big-endian hosts it is reversed first. Header
			// bytes 10 00 00 00 give 16. A set high bit reads as negative and is rejected below.
			int length = BitConverter.ToInt32(BitConverter.IsLittleEndian ? header : new[] { header[3], header[2], header[1], header[0] }, 0);
			if (length < 0 || length > MaxMessageBytes)
			{
				throw new InvalidDataException("frame_size");
			}
			byte[] payload = new byte[length];
			if (ReadFully(stream, payload) < length)
			{
				throw new InvalidDataException("truncated_payload");
			}
			// A zero length yields an empty string.
			return Encoding.UTF8.GetString(payload);
		}

		/// <summary>Writes one native-messaging frame.</summary>
		public static void WriteFrame(Stream stream, string message)
		{
			byte[] payload = Encoding.UTF8.GetBytes(message);
			// The cap is on UTF-8 bytes, not characters, so multi-byte text reaches it sooner.
			if (payload.Length > MaxMessageBytes)
			{
				throw new InvalidDataException("frame_size");
			}
			byte[] header = BitConverter.GetBytes(payload.Length);
			if (!BitConverter.IsLittleEndian)
			{
				Array.Reverse(header);
			}
			stream.Write(header, 0, header.Length);
			stream.Write(payload, 0, payload.Length);
			stream.Flush();
		}

		/// <summary>Writes one message and a newline to the client pipe.</summary>
		public static void WriteLine(Stream stream, string message)
		{
			byte[] line = Encoding.UTF8.GetBytes(message + "\n");
			stream.Write(line, 0, line.Length);
			stream.Flush();
		}

		/// <summary>Reads one line from the client pipe; null when the pipe ends before a full line.</summary>
		public static async Task<string> ReadLineCappedAsync(Stream stream, CancellationToken cancellationToken)
		{
			using (MemoryStream line = new MemoryStream())
			{
				byte[] one = new byte[1];
				while (true)
				{
					// Reading one byte at a time consumes nothing past the newline. Decoding the
					// whole line at once keeps multi-byte characters intact.
					int read = await stream.ReadAsync(one, 0, 1, cancellationToken).ConfigureAwait(false);
					if (read == 0)
					{
						return null;
					}
					// The newline is not part of the result; a preceding '\r' is kept.
					if (one[0] == (byte)'\n')
					{
						return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
					}
					// Checked before appending, so a line may hold exactly MaxMessageBytes bytes.
					// One more byte without a newline throws.
					if (line.Length >= MaxMessageBytes)
					{
						throw new InvalidDataException("line_size");
					}
					line.WriteByte(one[0]);
				}
			}
		}

		private static int ReadFully(Stream stream, byte[] buffer)
		{
			int total = 0;
			while (total < buffer.Length)
			{
				// Read may return fewer bytes than asked, so loop. A short total means the stream
				// ended, and callers decide whether that is an error.
				int read = stream.Read(buffer, total, buffer.Length - total);
				if (read == 0)
				{
					break;
				}
				total += read;
			}
			return total;
		}
	}
}
