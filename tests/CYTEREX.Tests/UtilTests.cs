/*
 * Tests two helpers. One is the SortedSet used here for columns, which keeps each column once in
 * index order. The other is VerificationStream, which compares written bytes against a template
 * stream and reports Complete only when they match it exactly.
 */
using System.IO;
using System.Linq;
using CYTEREX.Data;
using CYTEREX.Util;
using Xunit;

namespace CYTEREX.Tests
{
	public class UtilTests
	{
		[Fact]
		public void SortedSetKeepsColumnsInIndexOrderOnce()
		{
			// AssetID is added twice but kept once, and the columns come out in index order, not
			// insertion order.
			var set = new SortedSet<Column> {Column.Remark, Column.AssetID, Column.Quantity, Column.AssetID};
			Assert.Equal(new[] {Column.AssetID, Column.Quantity, Column.Remark}, set);

			Assert.True(set.Remove(Column.Quantity));
			// A second removal finds nothing and returns false.
			Assert.False(set.Remove(Column.Quantity));
			Assert.Equal(new[] {Column.AssetID, Column.Remark}, set);
		}

		[Theory]
		[InlineData(2500, -1, true)]
		[InlineData(2000, -1, false)]
		[InlineData(2501, -1, false)]
		[InlineData(2500, 1500, false)]
		public void VerificationStreamIsCompleteOnlyForExactlyTheTemplate(int writtenLength, int changedByte, bool complete)
		{
			var template = Enumerable.Range(0, 2500).Select(i => (byte) i).ToArray();
			var written = Enumerable.Range(0, writtenLength).Select(i => (byte) i).ToArray();
			// XOR with 0xFF always changes the byte, so the write differs from the template at
			// that offset.
			if (changedByte >= 0) written[changedByte] ^= 0xFF;

			var stream = new VerificationStream(new MemoryStream(template));
			// Writes of at most 700 bytes split 2500 bytes into 700, 700, 700 and 400, so the
			// comparison must carry on across write boundaries.
			for (var offset = 0; offset < written.Length; offset += 700)
				stream.Write(written, offset, System.Math.Min(700, written.Length - offset));

			// The test expects only the exact 2500 unchanged bytes to be complete. Being 500 bytes
			// short, one byte long, or having one byte changed all fail.
			Assert.Equal(complete, stream.Complete());
		}
	}
}
