/*
 * Runs each RwFS00x7 job against an FS00x7Stub at address 0x0123, whose Parent is a Form with a
 * live handle so FenviTor can invoke its events onto it. Sync calls block until the answer is
 * parsed, while async calls raise events that PumpUntil waits for by pumping messages. Several
 * tests pass Port and Address once and then call overloads without them, relying on RwFS00x7
 * keeping that target. The stub's ModulAddress, Transponder and TrailingBytes fields set what the
 * module answers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IxleRia.Communicate;
using Xunit;
using ModulStatusType = IxleRia.Communicate.RwFS00x7.ModulStatusType;
using ModulRelaisLedType = IxleRia.Communicate.RwFS00x7.ModulRelaisLedType;
using ConfigByte = IxleRia.Communicate.RwFS00x7.ConfigByte;

namespace IxleRia.Communicate.Tests
{
	/// <summary>
	/// Each module job through RwFS00x7, RwProtocol and FenviTor on the FS00x7 stand-in,
	/// with FenviTor.Parent a Form whose handle exists, as a program joins them
	/// </summary>
	public class ModuleTests : IDisposable
	{
		const string Port = "COM1";
		const ushort Address = 0x0123;

		Form form = new Form();
		FS00x7Stub modul = new FS00x7Stub();
		RwFS00x7 fs;

		/// <summary>
		/// xUnit builds a new instance for every test, so each test starts with EEPROM records of
		/// 0xFF, a zeroed config block and cleared relay and LED bits.
		/// </summary>
		public ModuleTests()
		{
			IntPtr handle = form.Handle; // Invoke needs the handle
			modul.Parent = form;
			modul.ModulAddress = Address;
			fs = new RwFS00x7(modul);
		}

		/// <summary>
		/// xUnit calls this after each test, so no form outlives its test.
		/// </summary>
		public void Dispose()
		{
			form.Dispose();
		}

		/// <summary>
		/// pumps the messages until done, 5 s at most
		/// </summary>
		static void PumpUntil(Func<bool> done)
		{
			// On the deadline it returns without failing, and the asserts that follow report the
			// missing result.
			DateTime end = DateTime.Now.AddSeconds(5);
			while(!done() && DateTime.Now < end)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(5);
			}
		}

		[Fact]
		public void Connect()
		{
			bool online = false;
			fs.Online += delegate { online = true; };
			// Config block bytes 4 and 5 hold the log pointer high byte first, so 0x0005 gives
			// LogPointer 5, and byte 6 gives ConfigByte.BistableRelais.
			fs.SyncWriteEEPromData(Port, Address, 0x0490, new byte[] { 0, 0, 0, 0, 0x00, 0x05, 0x01 });
			// A presented transponder sets status bit 0x10, which is read back as IsTransponder.
			modul.Transponder = 0x42;

			Assert.Equal(Address, fs.Connect(Port));

			RwFS00x7.ModulConfiguration config = fs.Configuration;
			Assert.Equal(Address, config.ModulAddress);
			Assert.Equal(7, config.ModulType);
			Assert.Equal(1, config.ModulVersion);
			Assert.Equal(ModulStatusType.IsTransponder, config.ModulStatus);
			Assert.Equal(5, config.LogPointer);
			Assert.Equal(ConfigByte.BistableRelais, config.ConfigByte);
			Assert.True(fs.ConfigurationValid);
			Assert.True(online);

			fs.SyncSetRelaisLed(ModulRelaisLedType.Relais);
			// With the relay bit set, Connect refuses, and passing true connects anyway.
			Assert.Throws<RwFS00x7ConnectionNotAllowedException>(() => fs.Connect(Port));
			Assert.Equal(Address, fs.Connect(Port, true));
			Assert.Equal(ModulStatusType.Relais | ModulStatusType.IsTransponder, fs.Configuration.ModulStatus);
		}

		[Fact]
		public void Users()
		{
			long user;
			bool ledRed, relais;

			fs.SyncWriteUser(Port, Address, 5, 0x123456789A, true, false);
			fs.SyncReadUser(5, out user, out ledRed, out relais);
			Assert.Equal(0x123456789A, user);
			Assert.True(ledRed);
			Assert.False(relais);

			// Record 6 was never written, so its 0xFF bytes read as -1.
			fs.SyncReadUser(6, out user, out ledRed, out relais);
			Assert.Equal(-1, user);

			Assert.Throws<ArgumentOutOfRangeException>(() => fs.SyncReadUser(-1, out user, out ledRed, out relais));
			// Both -1 and TransponderCount lie outside the accepted indexes.
			Assert.Throws<ArgumentOutOfRangeException>(() => fs.SyncWriteUser(fs.Configuration.TransponderCount, 1, true, true));
		}

		[Fact]
		public void Master()
		{
			long master;

			fs.SyncWriteMaster(Port, Address, 0xABCDE);
			fs.SyncReadMaster(out master);
			Assert.Equal(0xABCDE, master);
		}

		[Fact]
		public void Log()
		{
			long log;
			bool ledRed, relais;

			// log pointer 3: log 1 at 0x0490 - 3 + 1, log 5 wraps to 0x0490 - 3 + 5 - 0x1A
			fs.SyncWriteEEPromData(Port, Address, 0x0490, new byte[] { 0, 0, 0, 0, 0x00, 0x03, 0 });
			fs.SyncWriteEEPromData(Port, Address, 0x048E, 0x111, false, true);
			fs.SyncWriteEEPromData(Port, Address, 0x0478, 0x555, true, false);
			// Connect follows the config write so that the configuration it reads holds log
			// pointer 3.
			fs.Connect(Port, Address);

			fs.SyncReadLog(1, out log, out ledRed, out relais);
			Assert.Equal(0x111, log);
			Assert.False(ledRed);
			Assert.True(relais);
			fs.SyncReadLog(5, out log, out ledRed, out relais);
			Assert.Equal(0x555, log);
		}

		[Fact]
		public void SetConfigByte()
		{
			byte[] block = new byte[7];

			fs.SyncWriteEEPromData(Port, Address, 0x0490, new byte[] { 1, 2, 3, 4, 5, 6, 0xF1 });
			fs.SyncSetConfigByte(Port, Address, ConfigByte.BistableLedRed);

			fs.SyncReadEEPromData(0x0490, block);
			// Only the last byte changes, so the first six survive the rewrite.
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 0xF2 }, block);
			Assert.Equal(ConfigByte.BistableLedRed, fs.Configuration.ConfigByte);
		}

		[Fact]
		public void ReadTransponderData()
		{
			long id;

			modul.Transponder = 0x0A0B0C0D0E;
			fs.SyncReadTransponderData(Port, Address, out id);
			Assert.Equal(0x0A0B0C0D0E, id);

			// With no transponder, the stub packs -1, which reads back as -1.
			modul.Transponder = -1;
			fs.SyncReadTransponderData(out id);
			Assert.Equal(-1, id);
		}

		[Fact]
		public void RelaisLedStatusOfflineTimerReset()
		{
			ModulStatusType status;
			byte statusAddress;

			fs.SyncSetRelaisLed(Port, Address, ModulRelaisLedType.Relais | ModulRelaisLedType.LedGreen);
			fs.SyncGetModulStatus(out status, out statusAddress);
			Assert.Equal(ModulStatusType.Relais | ModulStatusType.LedGreen, status);

			// Neither command returns data, so each passes when no exception is thrown.
			fs.SyncSetOfflineTimer(10);
			fs.SyncResetModul();
		}

		[Fact]
		public void ModulAddress()
		{
			ushort address;

			fs.SyncGetModulAddress(Port, out address);
			Assert.Equal(Address, address);
			fs.SyncIdentifyModul(out address);
			Assert.Equal(Address, address);

			// Programming changes both the stub's address and the address RwFS00x7 keeps.
			fs.SyncProgramModulAddress(Port, 0x0456);
			Assert.Equal(0x0456, modul.ModulAddress);
			Assert.Equal(0x0456, fs.ModulAddress);

			Assert.Throws<ArgumentOutOfRangeException>(() => fs.SyncProgramModulAddress(0));
		}

		[Fact]
		public void NoResponse()
		{
			ModulStatusType status;
			int handled = 0;

			// 0x0999 is not the module's address, so only the echo returns and each try times out.
			// The handler asks for one retry, so it runs twice before the exception reaches the
			// caller.
			fs.DefaultTimeoutValue = 50;
			fs.ProtocolException += delegate(object sender, RwProtocolException ex, ref bool retry)
			{
				retry = (handled++ == 0);
			};

			RwProtocolException thrown = Assert.Throws<RwProtocolException>(() => fs.SyncGetModulStatus(Port, 0x0999, out status));
			Assert.Equal(RwProtocolResult.RwProtocol_NoResponse, thrown.RS485Result);
			Assert.Equal(2, handled);
		}

		[Fact]
		public void Async()
		{
			List<EventArgsRwFS00x7_ReadTransponderData> reads = new List<EventArgsRwFS00x7_ReadTransponderData>();
			EventArgsRwFS00x7 set = null;
			ModulStatusType status;

			fs.ReadTransponderData += delegate(object sender, EventArgsRwFS00x7_ReadTransponderData e) { reads.Add(e); };
			fs.SetRelaisLed += delegate(object sender, EventArgsRwFS00x7 e) { set = e; };
			modul.Transponder = 0x0102030405;

			// The event is raised through the form, so it arrives only while messages are pumped.
			fs.AsyncReadTransponderData(Port, Address);
			PumpUntil(() => reads.Count == 1);
			Assert.Equal(RwProtocolResult.RwProtocol_OK, reads[0].Result);
			Assert.Equal(0x0102030405, reads[0].TransponderID);

			fs.AsyncSetRelaisLed(ModulRelaisLedType.LedRed);
			PumpUntil(() => set != null);
			Assert.Equal(RwProtocolResult.RwProtocol_OK, set.Result);
			fs.SyncGetModulStatus(out status);
			Assert.Equal(ModulStatusType.LedRed | ModulStatusType.IsTransponder, status);

			// bytes after the answer: the answer, then UnexpectedChar
			modul.TrailingBytes = new byte[] { 0x2A };
			fs.AsyncReadTransponderData();
			// Three events in all: the first read, then two from this one call.
			PumpUntil(() => reads.Count == 3);
			Assert.Equal(RwProtocolResult.RwProtocol_OK, reads[1].Result);
			Assert.Equal(0x0102030405, reads[1].TransponderID);
			Assert.Equal(RwProtocolResult.RwProtocol_UnexpectedChar, reads[2].Result);
		}

		[Fact]
		public void Offline()
		{
			bool offline = false;
			ModulStatusType status;

			fs.Offline += delegate { offline = true; };
			fs.Connect(Port);
			DateTime connected = DateTime.Now;
			PumpUntil(() => DateTime.Now > connected.AddSeconds(1.5));

			// This status read comes 1.5 s after connecting. Offline is expected no sooner than
			// 2.8 s after it, and the configuration is invalid afterwards.
			fs.SyncGetModulStatus(out status);
			DateTime lastGood = DateTime.Now;
			PumpUntil(() => offline);
			Assert.True(offline);
			Assert.True((DateTime.Now - lastGood).TotalSeconds >= 2.8);
			Assert.False(fs.ConfigurationValid);
		}

		[Fact]
		public void FenviTorOnEchoedBytes()
		{
			byte[] rec;
			byte[] data = HexString.ToByteArray("01020D0A03");

			// The data starts with 0x01, not '*', so the stub returns only the echo. The
			// terminator case returns false and the byte-count case returns true, both with all
			// five bytes.
			Assert.False(modul.SendDataSync(this, out rec, data, Port, 1000, "0D0A"));
			Assert.Equal(data, rec);

			Assert.True(modul.SendDataSync(this, out rec, data, Port, 100, 10));
			Assert.Equal(data, rec);

			// Nothing arrives after the echo, so the continued receive yields an empty array.
			Assert.True(modul.ContinueReceiveSync(this, out rec, 300));
			Assert.Empty(rec);

			// after a timeout, the next asynchronous call still waits for its bytes
			EventArgsRecData got = null;
			modul.RecData += delegate(object sender, EventArgsRecData e) { got = e; };
			// Ten bytes are asked for but only five are echoed, so each call ends in a timeout
			// carrying those five bytes. The second pass repeats this after the first pass's
			// timeout.
			for(int i = 0; i < 2; i++)
			{
				got = null;
				modul.SendData(this, data, Port, 100, 10);
				PumpUntil(() => got != null);
				Assert.True(got.IsTimeout);
				Assert.Equal(data, got.Data);
			}
		}
	}
}
