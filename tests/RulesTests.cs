/*
 * Checks RwProtocol's packing helpers and the HexString and ByteArray helpers through round trips
 * at nonzero offsets. It also fixes the inputs that throw for transponder numbers, timestamps and
 * copy targets.
 */
using System;
using IxleRia.Communicate;
using Xunit;

namespace IxleRia.Communicate.Tests
{
	public class RulesTests
	{
		[Fact]
		public void TransponderPacking()
		{
			byte[] TrData = new byte[7];
			bool LedRed, Relais;

			// as RwFS00x7 calls it: the bits meet
			RwProtocol.PackTransponder(0x123456789A, true, false, TrData, 0);
			Assert.Equal(0x123456789A, RwProtocol.UnpackTransponder(TrData, 0, out LedRed, out Relais));
			Assert.True(LedRed);
			Assert.False(Relais);

			RwProtocol.PackTransponder(0x123456789A, false, true, TrData, 0);
			RwProtocol.UnpackTransponder(TrData, 0, Relais: out Relais, LedRed: out LedRed);
			Assert.True(Relais);
			Assert.False(LedRed);

			// Flipping the top bit of the first byte breaks the parity that UnpackTransponder
			// checks.
			TrData[0] ^= 0x80;
			RwProtocolException ex = Assert.Throws<RwProtocolException>(() => RwProtocol.UnpackTransponder(TrData, 0));
			Assert.Equal(RwProtocolResult.RwProtocol_TrDataParity, ex.RS485Result);

			// -1, meaning no transponder, packs as seven 0xFF bytes and unpacks back to -1.
			RwProtocol.PackTransponder(-1, TrData, 0);
			Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, TrData);
			Assert.Equal(-1, RwProtocol.UnpackTransponder(TrData, 0));
			byte[] Slots = new byte[8];
			RwProtocol.PackTransponder(-1, Slots, 1);
			Assert.Equal(-1, RwProtocol.UnpackTransponder(Slots, 1));

			// Both -2 and 0x10000000000, which is 2^40, throw, so transponder numbers fit in 40
			// bits.
			Assert.Throws<ArgumentOutOfRangeException>(() => RwProtocol.PackTransponder(-2, TrData, 0));
			Assert.Throws<ArgumentOutOfRangeException>(() => RwProtocol.PackTransponder(0x10000000000, TrData, 0));
		}

		[Fact]
		public void DateTimePacking()
		{
			byte[] Data = new byte[5];
			// The timestamp sits at the top of the packable range, and both dates asserted below
			// fall outside that range and throw.
			DateTime TimeStamp = new DateTime(2063, 12, 31, 23, 59, 58);

			RwProtocol.PackDateTime(TimeStamp, Data, 1);
			Assert.Equal(TimeStamp, RwProtocol.UnPackDateTime(Data, 1));
			Assert.Throws<ArgumentOutOfRangeException>(() => RwProtocol.PackDateTime(new DateTime(1999, 12, 31), Data, 0));
			Assert.Throws<ArgumentOutOfRangeException>(() => RwProtocol.PackDateTime(new DateTime(2064, 1, 1), Data, 0));
		}

		[Fact]
		public void RuntimePacking()
		{
			byte[] Data = new byte[6];

			RwProtocol.RuntimeToArray(0x0102030405, Data, 1);
			Assert.Equal(0x0102030405, RwProtocol.ArrayToRuntime(Data, 1));
			// Five 0xFF bytes, an erased runtime, read as 0.
			Assert.Equal(0, RwProtocol.ArrayToRuntime(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, 0));
		}

		[Fact]
		public void HexStringAndByteArray()
		{
			byte[] Data = HexString.ToByteArray("0A1BFF");
			Assert.Equal(new byte[] { 0x0A, 0x1B, 0xFF }, Data);
			Assert.Equal("0A.1B.FF", HexString.ToHexString(Data, '.'));

			// SetWord stores the high byte first: 0xBEEF puts 0xBE at offset 1 and 0xEF at offset
			// 2.
			ByteArray.SetWord(Data, 1, 0xBEEF);
			Assert.Equal(new byte[] { 0x0A, 0xBE, 0xEF }, Data);
			Assert.Equal(0xBEEF, ByteArray.GetWord(Data, 1));

			byte[] ToArray = new byte[2];
			// A two-byte target cannot hold three bytes copied from offset 0, so Copy throws.
			Assert.Throws<ArgumentOutOfRangeException>(() => ByteArray.Copy(Data, 0, ref ToArray, 0));
		}
	}
}
