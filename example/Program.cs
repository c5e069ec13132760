/*
 * Parses hex transponder IDs from the command line, opens either a serial-port FenviTor or an
 * FS00x7Stub, and hands it to RwFS00x7. After Connect it prints the module configuration, writes
 * each ID into the user slot of the same index, reads the slots back, then reads the transponder
 * synchronously and asynchronously. The async result arrives through the ReadTransponderData
 * event, which Main waits for by pumping messages.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;
using IxleRia.Communicate;

namespace IxleRia.Communicate.Example
{
	/// <summary>
	/// Drives an FS00x7 module through the library: on a serial port with --port NAME,
	/// else on the stand-in FS00x7Stub, which presents the first given ID at its reader.
	/// Usage: Example.exe [--port NAME] TRANSPONDER-ID... (the IDs in hex)
	/// </summary>
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			string PortName = null;
			int First = 0;
			// --port is recognised only as the first argument and only when a name follows it;
			// otherwise every argument is taken as an ID.
			if(args.Length >= 2 && args[0] == "--port")
			{
				PortName = args[1];
				First = 2;
			}
			if(args.Length <= First)
			{
				Console.WriteLine("Usage: Example.exe [--port NAME] TRANSPONDER-ID...");
				return 1;
			}

			try
			{
				long[] IDs = new long[args.Length - First];
				// AllowHexSpecifier takes bare hex digits, so "1A2B" gives 6699; a bad digit
				// throws and is reported by the catch below.
				for(int i = 0; i < IDs.Length; i++)
					IDs[i] = long.Parse(args[First + i], NumberStyles.AllowHexSpecifier);

				Form form = new Form();
				IntPtr handle = form.Handle; // Invoke needs the handle

				FenviTor fenviTor;
				string PhysicalAddress;
				if(PortName != null)
				{
					SerialPort Port = new SerialPort(PortName);
					Port.Open();
					fenviTor = new FenviTorSer(Port);
					PhysicalAddress = PortName;
				}
				else
				{
					FS00x7Stub Modul = new FS00x7Stub();
					// The stub reports IDs[0] as the transponder at its reader.
					Modul.Transponder = IDs[0];
					fenviTor = Modul;
					PhysicalAddress = "FS00x7Stub";
				}
				fenviTor.Parent = form;

				RwFS00x7 fs = new RwFS00x7(fenviTor);
				fs.Connect(PhysicalAddress);
				RwFS00x7.ModulConfiguration Config = fs.Configuration;
				Console.WriteLine("Modul address {0:X4}, type {1}, version {2}, status {3}, log pointer {4}, config byte {5}",
					Config.ModulAddress, Config.ModulType, Config.ModulVersion, Config.ModulStatus, Config.LogPointer, Config.ConfigByte);

				// ID i goes into user slot i with both flags true, so the readback should show LED
				// red and relay as True.
				for(int i = 0; i < IDs.Length; i++)
					fs.SyncWriteUser(i, IDs[i], true, true);
				for(int i = 0; i < IDs.Length; i++)
				{
					long User;
					bool LedRed, Relais;
					fs.SyncReadUser(i, out User, out LedRed, out Relais);
					Console.WriteLine("User {0}: {1:X10}, LED red {2}, relay {3}", i, User, LedRed, Relais);
				}

				long TransponderID;
				fs.SyncReadTransponderData(out TransponderID);
				Console.WriteLine("Transponder (sync): {0:X10}", TransponderID);

				EventArgsRwFS00x7_ReadTransponderData Read = null;
				fs.ReadTransponderData += delegate(object sender, EventArgsRwFS00x7_ReadTransponderData e) { Read = e; };
				fs.AsyncReadTransponderData();
				// DoEvents lets queued window messages run, so an event handler invoked through
				// the form can set Read.
				while(Read == null)
				{
					Application.DoEvents();
					System.Threading.Thread.Sleep(5);
				}
				Console.WriteLine("Transponder (async): {0}, {1:X10}", Read.Result, Read.TransponderID);
				return 0;
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
