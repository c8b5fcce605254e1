/*
 * A write-only sink that checks whether the bytes written to it equal the contents of a template
 * stream, reading the template in 1024-byte blocks as writes arrive. Write passes data to
 * CompareWithTemplate until all of it is consumed or a mismatch is found. After the writes,
 * Complete reports whether everything matched and the template has no bytes left.
 */
using System;
using System.IO;

namespace CYTEREX.Util
{
	public class VerificationStream : Stream
	{
		readonly Stream templateStream;
		long length = 0;
		readonly byte[] templateBuffer = new byte[1024];
		int templateBufferContent = 0;
		int templateBufferOffset = 0;
		bool matchesTemplate = true;

		public VerificationStream(Stream templateStream)
		{
			this.templateStream = templateStream;
		}

		/// <summary>
		/// With a template of "abc", writing "ab" fails here because a byte is still buffered.
		/// Writing "abcd" fails because the fourth byte found the template empty.
		/// </summary>
		public bool Complete()
		{
			if (!matchesTemplate) return false;
			if (templateBufferOffset < templateBufferContent) return false;
			var read = templateStream.Read(templateBuffer, 0, templateBuffer.Length);
			if (read > 0) return false;
			return true;
		}

		int CompareWithTemplate(byte[] writeBuffer, int offset, int count)
		{
			if (count <= 0) return 0;
			var remaining = templateBufferContent - templateBufferOffset;
			// After a refill this call still returns 0, because remaining was computed before the
			// refill; the loop in Write then calls again and compares against the new block.
			if (remaining <= 0)
			{
				// Get a new template block
				templateBufferOffset = 0;
				templateBufferContent = templateStream.Read(templateBuffer, 0, templateBuffer.Length);
				// If this is a new read, they shouldn't be advancing anymore
				if (templateBufferContent <= 0 && count > 0)
				{
					matchesTemplate = false;
					return 0;
				}
			}

			var chunkLength = Math.Min(remaining, count);
			for (var i = 0; i < chunkLength; i++)
			{
				var expected = templateBuffer[templateBufferOffset + i];
				var actual = writeBuffer[offset + i];
				if (expected != actual)
				{
					matchesTemplate = false;
					return 0;
				}
			}

			templateBufferOffset += chunkLength;
			return chunkLength;
		}

		public override void Write(byte[] writeBuffer, int offset, int count)
		{
			// Length counts every byte written, including bytes written after a mismatch stopped
			// the comparison.
			length += count;
			if (count <= 0) return;
			if (!matchesTemplate)
			{
				// Don't bother
				return;
			}

			var consumed = 0;
			while (consumed < count && matchesTemplate)
			{
				consumed += CompareWithTemplate(writeBuffer, offset + consumed, count - consumed);
			}
		}

		public override int Read(byte[] readBuffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
		}

		public override void Flush()
		{
		}

		public override bool CanRead => false;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => length;
		public override long Position { get; set; }

		public override void Close()
		{
			templateStream.Close();
		}
	}
}
