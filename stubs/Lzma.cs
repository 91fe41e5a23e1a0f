// Stand-in for the LZMA part of the 7-Zip LZMA SDK (SevenZip.CoderPropID and
// SevenZip.Compression.LZMA.Encoder/Decoder), which no package registry serves. Only the
// members the archive calls are here; the coding itself is handed to SharpCompress's LzmaStream.
// The bytes keep the SDK's layout: 5 property bytes from WriteCoderProperties, then whatever
// the caller writes, then the raw LZMA stream from Code.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip
{
	public enum CoderPropID
	{
		DictionarySize,
		PosStateBits,
		LitContextBits,
		LitPosBits,
		Algorithm,
		NumFastBytes,
		MatchFinder,
		EndMarker
	}
}

namespace SevenZip.Compression.LZMA
{
	public class Encoder : ISetCoderProperties, IWriteCoderProperties
	{
		// SharpCompress always encodes with lc=3, lp=0, pb=2 and a bt4 match finder, so those
		// are the only values accepted for them.
		private const int LitContextBits = 3;
		private const int LitPosBits = 0;
		private const int PosStateBits = 2;

		private int dictionarySize = 1 << 22;
		private int numFastBytes = 32;
		private bool endMarker = false;

		public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
		{
			for (int i = 0; i < propIDs.Length; i++)
			{
				object value = properties[i];
				switch (propIDs[i])
				{
					case CoderPropID.DictionarySize:
						dictionarySize = (int)value;
						break;
					case CoderPropID.NumFastBytes:
						numFastBytes = (int)value;
						break;
					case CoderPropID.EndMarker:
						endMarker = (bool)value;
						break;
					case CoderPropID.PosStateBits:
						Require((int)value == PosStateBits, "PosStateBits");
						break;
					case CoderPropID.LitContextBits:
						Require((int)value == LitContextBits, "LitContextBits");
						break;
					case CoderPropID.LitPosBits:
						Require((int)value == LitPosBits, "LitPosBits");
						break;
					case CoderPropID.MatchFinder:
						Require(((string)value).ToUpper() == "BT4", "MatchFinder");
						break;
					default:
						// Algorithm only chooses between fast and normal mode.
						break;
				}
			}
		}

		private static void Require(bool ok, string name)
		{
			if (!ok)
			{
				throw new ArgumentException("Unsupported LZMA setting: " + name);
			}
		}

		public void WriteCoderProperties(Stream outStream)
		{
			outStream.WriteByte((byte)((PosStateBits * 5 + LitPosBits) * 9 + LitContextBits));
			for (int i = 0; i < 4; i++)
			{
				outStream.WriteByte((byte)(dictionarySize >> (8 * i)));
			}
		}

		/// <summary>
		/// Compresses inStream (inSize bytes, or to its end when inSize is -1) into outStream.
		/// outSize and progress are not used.
		/// </summary>
		public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
		{
			LzmaEncoderProperties settings = new LzmaEncoderProperties(endMarker, dictionarySize, numFastBytes);
			LzmaStream lzma = new LzmaStream(settings, false, outStream);
			byte[] buffer = new byte[65536];
			long left = inSize < 0 ? long.MaxValue : inSize;
			while (left > 0)
			{
				int read = inStream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
				if (read <= 0)
				{
					break;
				}
				lzma.Write(buffer, 0, read);
				left -= read;
			}
			// Closing the LzmaStream flushes the encoder (and writes the end marker if asked); it
			// leaves outStream open.
			lzma.Close();
		}
	}

	public class Decoder : ISetDecoderProperties
	{
		private byte[] properties = null;

		public void SetDecoderProperties(byte[] properties)
		{
			if (properties.Length < 5 || properties[0] >= 9 * 5 * 5)
			{
				throw new ArgumentException("Invalid LZMA properties");
			}
			this.properties = new byte[5];
			Array.Copy(properties, this.properties, 5);
		}

		/// <summary>
		/// Decompresses exactly outSize bytes (or up to the end marker when outSize is -1) from
		/// inStream, which holds inSize bytes of LZMA stream (-1 for unknown), into outStream.
		/// </summary>
		public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
		{
			byte[] props = (byte[])properties.Clone();
			// No distance can reach back further than the output is long, so a smaller window
			// decodes the same bytes and spares memory.
			uint dictionarySize = BitConverter.ToUInt32(props, 1);
			if (outSize >= 0 && outSize < dictionarySize)
			{
				BitConverter.GetBytes((uint)Math.Max(outSize, 4096)).CopyTo(props, 1);
			}

			LzmaStream lzma = new LzmaStream(props, inStream, inSize, outSize);
			byte[] buffer = new byte[65536];
			long done = 0;
			while (outSize < 0 || done < outSize)
			{
				int want = outSize < 0 ? buffer.Length : (int)Math.Min(buffer.Length, outSize - done);
				int read = lzma.Read(buffer, 0, want);
				if (read <= 0)
				{
					break;
				}
				outStream.Write(buffer, 0, read);
				done += read;
			}
			if (outSize >= 0 && done != outSize)
			{
				throw new InvalidDataException("LZMA data ended after " + done + " of " + outSize + " bytes");
			}
		}
	}
}
