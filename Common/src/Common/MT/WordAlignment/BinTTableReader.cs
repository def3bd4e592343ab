/*
 * Loads a binary word-translation table into a dictionary keyed by (source id, target id) and
 * answers probability lookups, with a fixed fallback for pairs it lacks. The constructor checks a
 * UTF-16 header string, reads two size fields, then reads entries until a source id of -1. Each
 * entry holds a target count, delta- and varint-encoded target ids, and one log probability per
 * target. Only entries above the threshold are kept, stored as exp of the log value. Once loading
 * finishes, the table can be dumped as text, and Dispose closes the reader.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Common.Collections;
using Common.Utils;

namespace Common.MT.WordAlignment
{
	internal class BinTTableReader : IDisposable
	{
		private BinaryReader binReader;
		private int SrcVocSize;
		private int SrcWPSize;
		public Dictionary<Pair<int, int>, double> TTable;
		private float Threshold;
		private bool NoGaps; // check gaps in the TTable
		/// <summary>
		/// Set only after every entry has been read; TTableTextWriter returns false until then.
		/// </summary>
		private bool TTableLock;
		private double unkProb;

		#region Public API
		public BinTTableReader(string FileName, string verifier, float threshold, float unknownProb)
		{
			var fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			binReader = new BinaryReader(fs);

			// Reads the header bytes plus two more, leaving the stream at the two size fields.
			if (!VerifyStarting(binReader, verifier))
			{
				string EMsg = "Verifier: " + verifier + " not found in file: " + FileName;
				throw new Exception(EMsg);
			}

			SrcVocSize = binReader.ReadInt32();
			SrcWPSize = binReader.ReadInt32();
			Threshold = threshold;
			NoGaps = true;
			unkProb = unknownProb;

			TTable = new Dictionary<Pair<int, int>, double>();

			TTableReader();
		}

		/// <summary>
		/// The threshold is compared with log probabilities, so -7 keeps only entries above
		/// exp(-7), about 0.0009; missing pairs get 1e-7.
		/// </summary>
		public BinTTableReader(string Filename) : this(Filename, "BEGIN_TTABLE2", -7.0f, 1e-7f) { }

		public BinTTableReader(string Filename, float threshold, float unkownProb) : this(Filename, "BEGIN_TTABLE2", threshold, unkownProb) { }

		private bool TTableReader()
		{
			// ReadEntry may move the expected id forward by reference: with expected 1 and a read
			// id of 2, it becomes 2, then the loop's increment makes 3.
			for (var expectedSrcId = 0; ReadEntry(ref expectedSrcId); expectedSrcId++);

			TTableLock = true;
			return true;
		}

		private bool ReadEntry(ref int ExpectedSrcId)
		{
			// data entry is now in format <Src#> <#Targets> [ <NextByteLen>] <ZippedTargets> PrbList
			int sourceId = binReader.ReadInt32();

			if (sourceId == -1)
			{
				return false;
			}

			// check errors regarding Gaps
			if (sourceId != ExpectedSrcId)
			{
				if (sourceId < ExpectedSrcId)
				{
					throw new Exception("Out of order IDs in TTable");
				}

				if (NoGaps)
				{
					// NoGaps is true, check error
					var EMsg = "Unexpected gaps in TTable";
					// The only skip tolerated is from expected id 1 to id 2: ids 0,2,3 load, while
					// 0,3 throws.
					if (ExpectedSrcId != 1 || sourceId != 2)
					{
						// exception: We expect some gaps.
						throw new Exception(EMsg);
					}
				}
			}

			ExpectedSrcId = sourceId;

			// reading entires

			var numTgt = binReader.ReadInt32();

			if (numTgt < 0)
			{
				throw new Exception("Illegal value for numTgt in TTable");
			}

			// An entry with no targets has no byte-length field and no probabilities, so reading
			// resumes at the next source id.
			if (numTgt == 0)
			{
				return true;
			}

			int[] targetIds = new int[numTgt];

			var nextByteLen = binReader.ReadInt32();
			byte[] inBytes = new byte[nextByteLen];
			inBytes = binReader.ReadBytes(nextByteLen);

			// convert targetIDs in inBytes
			DecodeBytes(inBytes, targetIds, nextByteLen, numTgt);

			var probs = new float[numTgt];

			// reading probs
			for (var i = 0; i < numTgt; probs[i++] = binReader.ReadSingle());

			// setting the probability dictionary
			for (var i = 0; i < numTgt; i++)
			{
				// Compared before exponentiation, while the value is still a log probability.
				if (probs[i] > Threshold)
				{
					var entryPair = new Pair<int, int>(sourceId, targetIds[i]);

					// A duplicate only throws if both copies pass the threshold.
					if (TTable.ContainsKey(entryPair))
					{
						throw new Exception("Duplicated entries in TTable!!");
					}

					TTable[entryPair] = Math.Exp(probs[i]); // convert to real probabilities
				}
			}

			return true;
		}


		public bool TTableTextWriter(string TTableTextFileName)
		{
			if (!TTableLock)
			{
				return false;
			}

			using (var sw = new StreamWriter(TTableTextFileName))
			{
				foreach (var p in TTable)
				{
					sw.WriteLine("{0} {1} {2}", p.Key.First, p.Key.Second, p.Value);
				}
			}

			return true;
		}

		private bool DecodeBytes(byte[] inBytes, int[] ids, int bytesNum, int idsNum)
		{
			var prev = 0;
			var currByteEnum = inBytes.GetEnumerator();

			for (var i = 0; i < idsNum; i++)
			{
				// Each decoded value is a difference added to the previous id: raw values 3, 2, 5
				// give ids 3, 5, 10.
				prev = ids[i] = Decode(currByteEnum, prev);
			}

			return true;
		}

		private int Decode(IEnumerator currByteEnum, int prev)
		{
			if (prev < 0)
			{
				throw new Exception("Invalid ID Value in TTABLE");
			}
			var diff = 0;
			var count = 0;
			for (; ; )
			{
				if (!currByteEnum.MoveNext())
				{
					throw new Exception("premature EOF in TTable?");
				}
				var i2 = (byte)currByteEnum.Current;
				var i3 = (uint)i2;

				// Each byte gives 7 low bits, and a set high bit means more follow; the fourth
				// byte (count 21) is taken whole. Bytes 0x85 0x01 give 5 | (1 << 7) = 133.
				if (count == 21 || (i3 & 0x80) == 0)
				{
					diff |= (int)i3 << count;
					break;
				}
				diff |= ((127 & (int)i3) << count);
				count += 7;
			}
			return diff + prev;
		}

		private bool VerifyStarting(BinaryReader reader, string verifyString)
		{
			if (string.IsNullOrEmpty(verifyString))
			{
				return true;
			}

			var uEncoding = new UnicodeEncoding();

			var verifierByte = uEncoding.GetBytes(verifyString);
			var startByte = new byte[verifierByte.Length];
			startByte = reader.ReadBytes(verifierByte.Length);
			reader.ReadBytes(2); // because we have seLen == 0, there still is a byte containing just 0x00 to read
			var startString = uEncoding.GetString(startByte);

			return (startString == verifyString);
		}

		#endregion

		#region IDisposable Members
		public void Dispose()
		{
			binReader.Close();
		}

		#endregion

		public double getProb(int srcId, int tgtId)
		{
			var entry = new Pair<int, int>(srcId, tgtId);
			// Pairs never stored or dropped by the threshold both return unkProb.
			return TTable.ContainsKey(entry)
				? TTable[entry]
				: unkProb;
		}

	}
}
