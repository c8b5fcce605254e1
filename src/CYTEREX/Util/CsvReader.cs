/*
 * Reads delimited text one row at a time with a small state machine that handles quoted cells,
 * doubled quotes, backslash escapes and surrounding whitespace. ReadRow calls ReadCellAndSeparator
 * repeatedly, and each call consumes one cell plus whatever ended it. The separator is not
 * configured: the first unescaped comma, semicolon or tab met outside quotes fixes it for the rest
 * of the input. Cells that cannot be parsed cleanly come back as raw text and set
 * HasAmbiguousCells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CYTEREX.Util
{
	class CsvReader : IDisposable
	{
		readonly TextReader reader;
		char separator = '\0';
		bool endOfFile = false;

		public CsvReader(TextReader reader)
		{
			this.reader = reader;
		}

		public char Separator => separator == '\0' ? ',' : separator;

		public CsvReader(string filePath) : this(new StreamReader(File.OpenRead(filePath), Encoding.UTF8, true, 4096))
		{
		}

		/// <summary>
		/// Once a separator is fixed, the other candidates become ordinary content, so "a;b,c"
		/// splits into "a" and "b,c".
		/// </summary>
		bool IsColumnSeparator(char c)
		{
			if (separator == '\0')
			{
				if (c == ',' || c == ';' || c == '\t')
				{
					separator = c;
					return true;
				}

				return false;
			}

			return separator == c;
		}

		public bool HasAmbiguousCells = false;
		/// <summary>
		/// Reused across calls: sbValid holds the interpreted cell, and sbInvalid holds every
		/// character read for it as the fallback.
		/// </summary>
		readonly StringBuilder readCellAndSeparator_sbValid = new StringBuilder();
		readonly StringBuilder readCellAndSeparator_sbInvalid = new StringBuilder();

		enum State
		{
			Initial,
			Unquoted,
			Quoted,
			QuotePossiblyLast,
			PostQuoteWhitespace,
			Invalid
		}

		/// <summary>
		/// Returns true only when the cell ended at a separator, so the row continues. For "a,\n"
		/// the first call gives "a" and true, and the second adds "" and returns false, because a
		/// line ended right after a separator.
		/// </summary>
		bool ReadCellAndSeparator(List<string> items)
		{
			var sbValid = readCellAndSeparator_sbValid;
			var sbInvalid = readCellAndSeparator_sbInvalid;
			sbValid.Clear();
			sbInvalid.Clear();
			var state = State.Initial;
			while (true)
			{
				var readResult = reader.Read();
				var c = (char) readResult;
				bool eof = false, newLine = false;
				bool canBeSeparator = true;
				if (readResult == -1)
				{
					eof = endOfFile = true;
				}
				else if (c == '\r')
				{
					c = '\n';
					newLine = true;
					var peek = reader.Peek();
					if (peek == '\n')
					{
						reader.Read();
					}
				}
				else if (c == '\n')
				{
					newLine = true;
				}
				else if (c == '\\')
				{
					// A backslash before a quote, comma or semicolon yields that character as
					// literal content that cannot open a quote or split cells. Before any other
					// character, the backslash itself is kept.
					var peek = reader.Peek();
					if (peek == '"' || peek == ',' || peek == ';')
					{
						c = (char) peek;
						canBeSeparator = false;
						reader.Read();
					}
				}
				
				switch (state)
				{
					case State.Initial:
					{
						if (eof || newLine)
						{
							if (items.Count == 0) return false; // Skip empty lines
							// Oops, a separator as the last thing on the line?
							items.Add("");
							return false;
						}

						if (canBeSeparator && IsColumnSeparator(c))
						{
							// Separator as the first thing?
							items.Add("");
							return true;
						}

						if (c == '"' && canBeSeparator)
							state = State.Quoted;
						else if (char.IsWhiteSpace(c))
						{
							// Be forgiving and ignore leading whitespace
							break;
						}
						else
						{
							sbValid.Append(c);
							state = State.Unquoted;
						}

						break;
					}

					case State.Unquoted:
					{
						var consumedSeparator = false;
						if (eof || newLine || (consumedSeparator = canBeSeparator && IsColumnSeparator(c)))
						{
							while (sbValid.Length > 0 && char.IsWhiteSpace(sbValid[sbValid.Length - 1])) sbValid.Length--;
							items.Add(sbValid.ToString());
							return consumedSeparator;
						}
						sbValid.Append(c);
						break;
					}
					
					// Newlines are not checked here, so a quoted cell may span lines. If the input
					// ends inside the quotes, the raw text is used instead.
					case State.Quoted:
					{
						if (eof)
						{
							// Didn't parse -> when in doubt, use non-interpreted data
							items.Add(sbInvalid.ToString());
							HasAmbiguousCells = true;
							return false;
						}
						if (c == '"' && canBeSeparator)
							state = State.QuotePossiblyLast;
						else
						{
							sbValid.Append(c);
						}

						break;
					}
					
					case State.QuotePossiblyLast:
					{
						var consumedSeparator = false;
						if (eof || newLine || (consumedSeparator = canBeSeparator && IsColumnSeparator(c)))
						{
							// Separator right after the closing quote -> valid
							items.Add(sbValid.ToString());
							return consumedSeparator;
						}

						// A quote right after the closing one is an escaped quote: "a""b" reads as
						// a"b.
						if (c == '"')
						{
							sbValid.Append(c);
							state = State.Quoted;
						}
						else if (char.IsWhiteSpace(c))
						{
							// Ignore whitespace after the quote, but don't count it in
							// We still might get a separator later and be OK
							state = State.PostQuoteWhitespace;
						}
						else
						{
							state = State.Invalid;
						}

						break;
					}
					
					case State.PostQuoteWhitespace:
					{
						var consumedSeparator = false;
						if (eof || newLine || (consumedSeparator = canBeSeparator && IsColumnSeparator(c)))
						{
							// Separator right after the closing quote -> valid
							items.Add(sbValid.ToString());
							return consumedSeparator;
						}

						if (char.IsWhiteSpace(c))
						{
						}
						else
						{
							state = State.Invalid;
						}
						break;
					}
					
					case State.Invalid:
					{
						var consumedSeparator = false;
						if (eof || newLine || (consumedSeparator = canBeSeparator && IsColumnSeparator(c)))
						{
							// Didn't parse -> when in doubt, use non-interpreted data
							items.Add(sbInvalid.ToString());
							HasAmbiguousCells = true;
							return consumedSeparator;
						}

						break;
					}
				}

				// Every character that did not finish the cell lands here, including the opening
				// quote, so "ab"x falls back to exactly that text.
				sbInvalid.Append(c);
			}
		}

		readonly List<string> readRow_items = new List<string>();

		/// <summary>
		/// Skips blank lines and returns null once the input is exhausted. The list is cleared
		/// after copying, so the returned array is not shared with later rows.
		/// </summary>
		public string[] ReadRow()
		{
			if (endOfFile) return null;

			var output = readRow_items;
			while (true)
			{
				while (ReadCellAndSeparator(output)) ;
				if (output.Count > 0) break;
				if (endOfFile) return null;
			}

			var arr = output.ToArray();
			output.Clear();
			return arr;
		}

		public void Dispose()
		{
			reader.Dispose();
		}
	}
}
