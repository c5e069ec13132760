// Stand-in for an FS00x7 module behind an RS485 adapter. No module is attached here, and
// FenviTorSer cannot run under Mono (see README), so this FenviTor answers the telegrams
// as the adapter and the module do, and RwFS00x7, RwProtocol and FenviTor run for real.
using System;
using System.Threading;
using System.Windows.Forms;

namespace IxleRia.Communicate
{
	public class FS00x7Stub : FenviTor
	{
		/// <summary>
		/// address of the module on the line
		/// </summary>
		public ushort ModulAddress = 1;

		/// <summary>
		/// transponder presented at the reader (-1: none)
		/// </summary>
		public long Transponder = -1;

		/// <summary>
		/// bytes that follow every answer on the line (a second answer, noise)
		/// </summary>
		public byte[] TrailingBytes = new byte[0];

		// relay and LED bits last set by 0x81
		private byte RelaisLed = 0;

		// records 0x0000..0x0490 of 7 bytes, the last the config block
		private byte[] EEProm = new byte[0x0491 * 7];

		public FS00x7Stub()
		{
			for(int i = 0; i < 0x0490 * 7; i++)
				EEProm[i] = 0xFF;
		}

		public override void Reconnect()
		{
		}

		protected override void AbortSend()
		{
		}

		protected override void Send(byte[] Data, string Address)
		{
			byte[] Line = Answer(Data);

			// delivered from another thread, as a serial port's receive event does
			ThreadPool.QueueUserWorkItem(delegate
			{
				Receive(Line);
				RecDataReady();
			});
		}

		protected override void SendSync(byte[] Data, string Address)
		{
			if(Data != null)
				Receive(Answer(Data));

			while(Owner != null && (BufferedBytes == 0 || !RecDataReady()))
			{
				Application.DoEvents();
				Thread.Sleep(5);
			}
		}

		private void Receive(byte[] Line)
		{
			Line.CopyTo(RecBuffer, BufferedBytes);
			TrailingBytes.CopyTo(RecBuffer, BufferedBytes + Line.Length);
			BufferedBytes += Line.Length + TrailingBytes.Length;
		}

		/// <summary>
		/// the bytes that come back on the line: the echo, and the module's answer if it is addressed
		/// </summary>
		private byte[] Answer(byte[] Data)
		{
			if(Data.Length < 6 || Data[0] != (byte) '*' || Data[1] + 2 <= Data.Length)
				return (byte[]) Data.Clone();

			ushort TelegramAddress = ByteArray.GetWord(Data, 2);
			if(TelegramAddress != ModulAddress && TelegramAddress != 0)
				return (byte[]) Data.Clone();

			byte[] Line = new byte[Data[1] + 2];
			Data.CopyTo(Line, 0);
			int i = Data.Length;

			switch(Data[4])
			{
				case 0x00: // version
					Line[i] = 7;
					Line[i + 1] = 1;
					break;
				case 0x7A: // get address
				case 0x7B: // identify
					ByteArray.SetWord(Line, i, ModulAddress);
					break;
				case 0xA8: // program address
					ModulAddress = ByteArray.GetWord(Data, 5);
					break;
				case 0x80: // status (at length 7 with status address 0)
					Line[i] = RelaisLed;
					if(Transponder != -1)
						Line[i] |= 0x10;
					break;
				case 0x81: // set relay/LEDs
					RelaisLed = Data[5];
					break;
				case 0x84: // read eeprom
					Array.Copy(EEProm, ByteArray.GetWord(Data, 5) * 7, Line, i, 7);
					break;
				case 0x85: // write eeprom
					Array.Copy(Data, 7, EEProm, ByteArray.GetWord(Data, 5) * 7, 7);
					break;
				case 0x88: // read transponder
					RwProtocol.PackTransponder(Transponder, false, false, Line, i);
					break;
				// any other command (0x03 reset, 0x82 set offline timer): acknowledged by the checksum alone
			}

			// checksum over every byte after '*', echo and answer
			byte cs = 0;
			for(int j = 1; j < Line.Length - 1; j++)
			{
				cs ^= Line[j];
				cs = (byte) ((cs << 1) + (cs >= 128 ? 0 : 1));
			}
			Line[Line.Length - 1] = cs;
			return Line;
		}
	}
}
