/*
 * Converts between byte arrays and lowercase hex strings, and reads a stream into a buffer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace JALTENIA.UpdateClient.Service.Utilities;

internal static class BuildPatchUtils
{
	public static string EncodeHexString(IEnumerable<byte> input)
	{
		return input.Aggregate(new StringBuilder(), (sb, v) => sb.Append(v.ToString("x2")), sb => sb.ToString());
	}

	[return: NotNullIfNotNull(nameof(hex))]
	public static byte[]? DecodeHexString(string? hex)
	{
		if (hex == null) return null;

		var length = hex.Length;
		var bytes = new byte[length / 2];
		// With an odd length the last character is ignored, so "abc" gives the single byte 0xab; a
		// non-hex pair throws FormatException.
		for (var i = 0; i + 1 < length; i += 2)
		{
			bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
		}

		return bytes;
	}

	public static int ReadAll(this Stream stream, byte[] buffer)
	{
		int bytesRead;
		var totalBytesRead = 0;
		// Ends when Read returns 0, either at end of stream or once the buffer is full, since then
		// zero bytes are requested.
		while ((bytesRead = stream.Read(buffer, totalBytesRead, buffer.Length - totalBytesRead)) != 0)
		{
			totalBytesRead += bytesRead;
		}

		return totalBytesRead;
	}
}
