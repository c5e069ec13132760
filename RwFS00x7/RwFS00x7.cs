/*
 * Drives one kind of reader module over RwProtocol. RwFS00x7 extends RwProtocolDevice with
 * synchronous commands that query status, switch relay and LEDs, read transponders, and read or
 * write 7-byte EEPROM records; asynchronous variants get their replies through the RecData
 * handler, which raises them again as typed events. Connect reads the version, the status and the
 * configuration block and caches them in a ModulConfiguration. Master, user, log and config-byte
 * operations reconnect first whenever that cache is invalid or belongs to another address pair.
 * Most successful commands store the addresses they used in ActualPhysicalAddress and
 * ActualModulAddress, and the short overloads reuse those.
 */
using System;
using IxleRia.Communicate;

namespace IxleRia.Communicate
{
	public class RwFS00x7 : RwProtocolDevice
	{
		// --------------------------------------------------
		// End mark of the transponder entries, written to
		// and read from the eeprom as all bytes 0xFF
		// --------------------------------------------------
		public static long TransponderEndeKennung = -1;

		// --------------------------------------------------
		// Delegates
		// --------------------------------------------------
		private RwFS00x7_ReadTransponderDataDelegate ReadTransponderDataDelegateEvent;
		/// <summary>
		/// Backing fields for the two events below; RwFS00x7_RecData invokes them only when at
		/// least one handler is attached.
		/// </summary>
		private RwFS00x7_Delegate SetRelaisLedDelegateEvent;

		/// <summary>
		/// Explicit accessors forward to the private delegate field, so only this class can raise
		/// the event.
		/// </summary>
		public event RwFS00x7_ReadTransponderDataDelegate ReadTransponderData
		{
			add { ReadTransponderDataDelegateEvent += value;  }
			remove { ReadTransponderDataDelegateEvent -= value; }
		}

		public event RwFS00x7_Delegate SetRelaisLed
		{
			add { SetRelaisLedDelegateEvent += value; }
			remove { SetRelaisLedDelegateEvent -= value; }
		}

		// ----------------------------------------------------
		// Modul Configuration
		// ----------------------------------------------------
		private ModulConfiguration configuration = new ModulConfiguration();
		/// <summary>
		/// Replaced as a whole by each successful Connect; until then it is the default instance,
		/// whose ModulAddress of 0 keeps ConfigurationValid false.
		/// </summary>
		public ModulConfiguration Configuration
		{
			get
			{
				return configuration;
			}
		}
		/// <summary>
		/// Set true at the end of Connect and cleared in OnOffline; the master, user, log and
		/// config-byte methods test it before deciding to reconnect.
		/// </summary>
		bool IsConfigurationValid = false;
		public bool ConfigurationValid
		{
			get
			{
				// All four conditions must hold, so a later command to another module makes this
				// false by changing the actual addresses, even though IsConfigurationValid stays
				// true.
				return (IsConfigurationValid)
					&& (configuration.ModulAddress != 0)
					&& (configuration.PhysicalAddress == ActualPhysicalAddress)
					&& (configuration.ModulAddress == ActualModulAddress);
			}
		}

		// --------------------------------------------------
		// Konstrutkor
		// --------------------------------------------------
		public RwFS00x7()
			: base()
		{
			// Both constructors subscribe the same handler, so replies to the asynchronous
			// commands reach the SetRelaisLed and ReadTransponderData events.
			this.RecData += new RwProtocol.RwProtocolReveiveDelegate(RwFS00x7_RecData);
		}

		public RwFS00x7(FenviTor fenviTor)
			: base(fenviTor)
		{
			this.RecData += new RwProtocol.RwProtocolReveiveDelegate(RwFS00x7_RecData);
		}

		// ----------------------------------------------------
		// Connection Overrides
		// ----------------------------------------------------
		public UInt16 Connect(string PhysicalAddress, UInt16 ModulAddress, bool AllowConnectIfRelais)
		{
			byte ModulVersion;
			byte ModulType;
			ModulStatusType ModulStatus;
			UInt16 LogPointer;
			ConfigByte ConfigByte;
			// Sized 7 because SyncReadEEPromData rejects any buffer of another length.
			byte[] ModulConfig = new byte[7];

			// The actual addresses are cleared before any query and are set to the requested pair
			// again once the configuration block has been read.
			ActualModulAddress = 0;
			ActualPhysicalAddress = "";

			// Get Version to check if communication ok
			SyncGetVersion(PhysicalAddress, ModulAddress, out ModulType, out ModulVersion);

			// Get Status to check if connection allowed
			SyncGetModulStatus(out ModulStatus);
			// With AllowConnectIfRelais false, a status with the Relais bit set aborts the connect
			// before the configuration is read, so the cached configuration and
			// IsConfigurationValid keep their old values.
			if( ! AllowConnectIfRelais)
				if((ModulStatus & ModulStatusType.Relais) > 0)
					throw new RwFS00x7ConnectionNotAllowedException("Connection not allowed if Relais is on!");

			// Read Configuration
			SyncReadEEPromData(PhysicalAddress, ModulAddress, configuration.ConfigBlockAddress, ModulConfig);
			// Configuration block layout as used here: bytes 4 and 5 hold the log pointer word and
			// byte 6 the config byte; bytes 0 to 3 are not read.
			LogPointer = ByteArray.GetWord(ModulConfig, 4);
			ConfigByte = (ConfigByte) ModulConfig[6];

			// Set actual connection state
			ActualPhysicalAddress = PhysicalAddress;
			ActualModulAddress = ModulAddress;

			// Make Configuration
			configuration = new ModulConfiguration(
				PhysicalAddress,
				ModulAddress,
				ModulVersion,
				ModulType,
				ModulStatus,
				LogPointer,
				ConfigByte);

			// Set Configuration state
			IsConfigurationValid = true;

			// Raise Eventhandler
			OnOnline();

			// Return Modul Adress
			return ModulAddress;
		}
		/// <summary>
		/// The shorter Connect overloads all end in the three-argument form; where no module
		/// address is given, SyncGetModulAddress asks the device for it first. If no flag is
		/// passed, a switched relay blocks the connect.
		/// </summary>
		public UInt16 Connect(string PhysicalAddress, UInt16 ModulAddress)
		{
			return Connect(PhysicalAddress, ModulAddress, false);
		}
		public UInt16 Connect(string PhysicalAddress, bool AllowConnectIfRelais)
		{
			UInt16 _ModulAddress;
			SyncGetModulAddress(PhysicalAddress, out _ModulAddress);
			return Connect(PhysicalAddress, _ModulAddress, AllowConnectIfRelais);
		}
		public UInt16 Connect(string PhysicalAddress)
		{
			UInt16 _ModulAddress;
			SyncGetModulAddress(PhysicalAddress, out _ModulAddress);
			return Connect(PhysicalAddress, _ModulAddress, false);
		}
		public UInt16 Connect(UInt16 ModulAddress, bool AllowConnectIfRelais)
		{
			return Connect(ActualPhysicalAddress, ModulAddress, AllowConnectIfRelais);
		}
		public UInt16 Connect(UInt16 ModulAddress)
		{
			return Connect(ActualPhysicalAddress, ModulAddress, false);
		}
		public UInt16 Connect(bool AllowConnectIfRelais)
		{
			UInt16 _ModulAddress = 0;
			SyncGetModulAddress(ActualPhysicalAddress, out _ModulAddress);
			return Connect(ActualPhysicalAddress, _ModulAddress, AllowConnectIfRelais);
		}
		public UInt16 Connect()
		{
			UInt16 _ModulAddress = 0;
			SyncGetModulAddress(ActualPhysicalAddress, out _ModulAddress);
			return Connect(ActualPhysicalAddress, _ModulAddress, false);
		}

		/// <summary>
		/// The flag is cleared before the base handler runs, so any code reached from the base
		/// already sees the configuration as invalid.
		/// </summary>
		protected override void OnOffline()
		{
			IsConfigurationValid = false;
			base.OnOffline();
		}

		protected override void OnOnline()
		{
			base.OnOnline();
		}


		// ----------------------------------------------------
		// interface
		// ----------------------------------------------------
		public void SyncSetConfigByte(string PhysicalAddress, UInt16 ModulAddress, ConfigByte ConfigByte)
		{
			// Receives the whole 7-byte configuration block, because the write below replaces all
			// seven bytes and must keep the ones not being changed.
			byte[] ModulConfig = new byte[7]; 

			// Make sure we are connected to the right modul
			if(!IsConfigurationValid)
			{
				Connect(PhysicalAddress, ModulAddress);
			}
			else if((configuration.PhysicalAddress != PhysicalAddress)
				||
				(configuration.ModulAddress != ModulAddress))
			{
				Connect(PhysicalAddress, ModulAddress);
			}

			// Read ModulConfig
			SyncReadEEPromData(PhysicalAddress, ModulAddress, configuration.ConfigBlockAddress, ModulConfig);

			// Modify ModulConfig
			ModulConfig[6] &= 0xFC;
			// Only the two low bits are replaced and the rest of byte 6 is kept. Example: byte 6
			// is 0xA5 and ConfigByte is BistableLedRed (0x02); 0xA5 & 0xFC gives 0xA4, and OR with
			// 0x02 gives 0xA6.
			ModulConfig[6] |= (byte) ((byte) ConfigByte & 0x03);

			// Write ModulConfig
			SyncWriteEEPromData(PhysicalAddress, ModulAddress, configuration.ConfigBlockAddress, ModulConfig);

			// Update config
			configuration.ConfigByte = ConfigByte;
		}
		/// <summary>
		/// Uses ActualPhysicalAddress and ActualModulAddress, so the other overload reconnects if
		/// they differ from the cached configuration.
		/// </summary>
		public void SyncSetConfigByte(ConfigByte ConfigByte)
		{
			SyncSetConfigByte(ActualPhysicalAddress, ActualModulAddress, ConfigByte);
		}

		public void SyncIdentifyModul(string PhysicalAddress, out UInt16 ModulAddress)
		{
			byte[] RecData; 
			try
			{
				// Sent to module address 0 with a fixed length and command byte; the answer
				// carries the module's own address.
				SendCommandSync(out RecData, PhysicalAddress, 0x0000, 7, 0x7B);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}
			// The first reply word is both returned and stored as the actual module address, so
			// later short overloads talk to the identified module.
			ModulAddress = ByteArray.GetWord(RecData, 0);
			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		public void SyncIdentifyModul(out UInt16 ModulAddress)
		{
			SyncIdentifyModul(ActualPhysicalAddress, out ModulAddress);
		}

		public void SyncSetOfflineTimer(string PhysicalAddress, UInt16 ModulAddress, byte RZ)
		{
			// The first two bytes are sent unchanged and the caller's RZ value goes last.
			byte[] CommData = new byte[]{1, 1, RZ};

			byte[] RecData;
			try
			{
				SendCommandSync(
					out RecData,
					PhysicalAddress,
					ModulAddress,
					(byte) RwProtocol.RwLengthEnum.set_offline_timer_C,
					(byte) RwProtocol.RwCommandEnum.set_offline_timer,
					CommData);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}
			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		public void SyncSetOfflineTimer(byte RZ)
		{
			SyncSetOfflineTimer(ActualPhysicalAddress, ModulAddress, RZ);
		}

		/// <summary>
		/// This overload sends length 7 and reads two reply bytes: the status flags and a second
		/// byte returned as StatusAddress. The overload below sends length 6 and reads only the
		/// flags.
		/// </summary>
		public void SyncGetModulStatus(
			string PhysicalAddress,
			UInt16 ModulAddress,
			out ModulStatusType ModulStatus,
			out byte StatusAddress)
		{
			byte[] RecData;
			try
			{
				SendCommandSync(out RecData, PhysicalAddress, ModulAddress, 7, 0x80);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}
			// The raw reply byte is cast straight to the flags enum, so every bit the module sends
			// shows up in ModulStatus.
			ModulStatus = (ModulStatusType) RecData[0];
			StatusAddress = RecData[1];
			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		public void SyncGetModulStatus(
			string PhysicalAddress,
			UInt16 ModulAddress,
			out ModulStatusType ModulStatus)
		{
			byte[] RecData;
			try
			{
				SendCommandSync(out RecData, PhysicalAddress, ModulAddress, 6, 0x80);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}
			ModulStatus = (ModulStatusType) RecData[0];
			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		public void SyncGetModulStatus(
			out ModulStatusType ModulStatus,
			out byte StatusAddress)
		{
			SyncGetModulStatus(ActualPhysicalAddress, ModulAddress, out ModulStatus, out StatusAddress);
		}
		public void SyncGetModulStatus(out ModulStatusType ModulStatus)
		{
			SyncGetModulStatus(ActualPhysicalAddress, ModulAddress, out ModulStatus);
		}

		public void SyncSetRelaisLed(string PhysicalAddress, UInt16 ModulAddress, ModulRelaisLedType ModulRelaisLed)
		{
			// The flags value is sent as a single byte, so several of LedRed, LedGreen, Relais and
			// AllowOffline can be combined in one command.
			byte[] CommData = new byte[] { (byte)ModulRelaisLed };

			byte[] RecData;
			try
			{
				SendCommandSync(
					out RecData, 
					PhysicalAddress, 
					ModulAddress, 
					(byte) RwProtocol.RwLengthEnum.set_relais_led_C, 
					(byte) RwProtocol.RwCommandEnum.set_relais_led, 
					CommData);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}
			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		public void SyncSetRelaisLed(ModulRelaisLedType ModulRelaisLed)
		{
			SyncSetRelaisLed(ActualPhysicalAddress, ModulAddress, ModulRelaisLed);
		}
		
		public void SyncReadTransponderData(
			string PhysicalAddress,
			UInt16 ModulAddress,
			out long TransponderID)
		{
			byte[] RecData;
			
			// Counts failed unpacks; a failed send is not retried and rethrows at once.
			int tries = 0;
			bool success = false;
			TransponderID = 0;

			do
			{
				try
				{
					SendCommandSync(
						out RecData,
						PhysicalAddress,
						ModulAddress,
						(byte) RwProtocol.RwLengthEnum.read_transponder_C,
						(byte) RwProtocol.RwCommandEnum.read_transponder);
				}
				catch(RwProtocolException ex)
				{
					throw ex;
				}

				try
				{
					TransponderID = RwProtocol.UnpackTransponder(RecData, 0);
					success = true;
				}
				catch(RwProtocolException)
				{
					// Too much corrections?
					if(tries++ > 3)
					{
						throw new RwProtocolException(
							RwProtocolResult.RwProtocol_Checksum,
							"\r\nTrData: " + HexString.ToHexString(RecData, '.') + "\r\n");
					}
				}
			} while(!success);

			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		public void SyncReadTransponderData(
			out long TransponderID)
		{
			SyncReadTransponderData(ActualPhysicalAddress, ModulAddress, out TransponderID);
		}

		
		public override void SyncProgramModulAddress(
			string PhysicalAddress,	
			UInt16 NewModulAddress)
		{
			// Together these reject 0 and 0xFFFF, the two UInt16 values outside 1 to 0xFFFE.
			if(NewModulAddress == 0)
				throw new ArgumentOutOfRangeException("NewModulAddress must not be 0!");
			if(NewModulAddress >= 65535)
				throw new ArgumentOutOfRangeException("NewModulAddress must not be greater that 0xFFFF!");

			base.SyncProgramModulAddress(PhysicalAddress, NewModulAddress);
		}
		

		public void SyncWriteEEPromData(
			string PhysicalAddress,
			UInt16 ModulAddress,
			UInt16 MemoryAddress,
			byte[] Data)
		{
			byte[] CommData;
			if(Data == null)
				throw new ArgumentNullException("Data must not be null");
			// Exactly one 7-byte record per write; the same size is used for transponder records
			// and the configuration block.
			if(Data.Length != 7)
				throw new ArgumentOutOfRangeException("Data Length must be 7");
			// Frame layout: two bytes of memory address, then the seven data bytes at offsets 2 to
			// 8, nine bytes in all.
			CommData = new byte[Data.Length + 2];
			ByteArray.Copy(Data, 0, ref CommData, 2);
			ByteArray.SetWord(CommData, 0, MemoryAddress);

			byte[] RecData;
			try
			{
				SendCommandSync(
					out RecData,
					PhysicalAddress,
					ModulAddress,
					(byte) RwProtocol.RwLengthEnum.write_eeprom_C,
					(byte) RwProtocol.RwCommandEnum.write_eeprom,
					CommData);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}
			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		public void SyncWriteEEPromData(
			UInt16 MemoryAddress,
			byte[] Data)
		{
			SyncWriteEEPromData(
				ActualPhysicalAddress,
				ActualModulAddress,
				MemoryAddress,
				Data);
		}
		public void SyncWriteEEPromData(
			string PhysicalAddress,
			UInt16 ModulAddress,
			UInt16 MemoryAddress,
			long TransponderID,
			bool LedRed,
			bool Relais)
		{
			byte[] CommData = new byte[9];
			// The address goes high byte first. Example: 0x0490 becomes 0x04, 0x90.
			CommData[0] = (byte) (MemoryAddress >> 8);
			CommData[1] = (byte) (MemoryAddress & 0xFF);
			// The end mark -1 is written as the seven FFFF bytes, not packed, so
			// SyncReadEEPromData recognizes it by comparison before trying to unpack.
			if(TransponderID == RwFS00x7.TransponderEndeKennung)
			{
				System.Array.Copy(RwProtocol.FFFF, 0, CommData, 2, 7);
			}
			else
			{
				// Packs the ID and the two flags into the seven bytes starting at offset 2, after
				// the address.
				RwProtocol.PackTransponder(TransponderID, LedRed, Relais, CommData, 2);
			}

			byte[] RecData;
			try
			{
				SendCommandSync(
					out RecData,
					PhysicalAddress,
					ModulAddress,
					(byte) RwProtocol.RwLengthEnum.write_eeprom_C,
					(byte) RwProtocol.RwCommandEnum.write_eeprom,
					CommData);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}
			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		/// <summary>
		/// Overloads without flags write LedRed and Relais as true.
		/// </summary>
		public void SyncWriteEEPromData(
			string PhysicalAddress,
			UInt16 ModulAddress,
			UInt16 MemoryAddress,
			long TransponderID)
		{
			SyncWriteEEPromData(
				PhysicalAddress,
				ModulAddress,
				MemoryAddress,
				TransponderID,
				true,
				true);
		}
		public void SyncWriteEEPromData(
			UInt16 MemoryAddress,
			long TransponderID,
			bool LedRed,
			bool Relais)
		{
			SyncWriteEEPromData(
				ActualPhysicalAddress,
				ActualModulAddress,
				MemoryAddress,
				TransponderID,
				LedRed,
				Relais);
		}
		public void SyncWriteEEPromData(
			UInt16 MemoryAddress,
			long TransponderID)
		{
			SyncWriteEEPromData(
				ActualPhysicalAddress,
				ActualModulAddress,
				MemoryAddress,
				TransponderID,
				true,
				true);
		}

		
		public void SyncReadEEPromData(
			string PhysicalAddress,
			UInt16 ModulAddress,
			UInt16 MemoryAddress,
			byte[] RData
			)
		{
			byte[] CommData = new byte[2];
			if(RData == null)
				throw new ArgumentNullException("RData must not be null");
			// The length check comes before the send, so a wrong buffer never starts a transfer.
			if(RData.Length != 7)
				throw new ArgumentOutOfRangeException("RData length must be 7 bytes");
			CommData[0] = (byte) (MemoryAddress >> 8);
			CommData[1] = (byte) (MemoryAddress & 0xFF);

			byte[] _RData;
			try
			{
				SendCommandSync(
					out _RData,
					PhysicalAddress,
					ModulAddress,
					(byte) RwProtocol.RwLengthEnum.read_eeeprom_C,
					(byte) RwProtocol.RwCommandEnum.read_eeeprom,
					CommData);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}
			// Copies exactly RData.Length (7) bytes of the reply into the caller's buffer; the
			// result is returned by filling that array.
			ByteArray.Copy(_RData, 0, ref RData, 0, RData.Length);
			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		public void SyncReadEEPromData(
			UInt16 MemoryAddress,
			byte[] RData
			)
		{
			SyncReadEEPromData(ActualPhysicalAddress, ActualModulAddress, MemoryAddress, RData);
		}
		public void SyncReadEEPromData(
			string PhysicalAddress,
			UInt16 ModulAddress,
			UInt16 MemoryAddress,
			out long TransponderID,
			out bool LedRed,
			out bool Relais)
		{
			byte[] CommData = new byte[2];
			CommData[0] = (byte) (MemoryAddress >> 8);
			CommData[1] = (byte) (MemoryAddress & 0xFF);

			byte[] RData;
			try
			{
				SendCommandSync(
					out RData,
					PhysicalAddress,
					ModulAddress,
					(byte) RwProtocol.RwLengthEnum.read_eeeprom_C,
					(byte) RwProtocol.RwCommandEnum.read_eeeprom,
					CommData);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}

			// Any end  mark?
			if(ByteArray.Compare(RwProtocol.FFFF, RData, 7))
			{
				TransponderID = RwFS00x7.TransponderEndeKennung;
				LedRed = false;
				Relais = false;
			}
			else
			{
				// try to unpack data
				try
				{
					TransponderID = RwProtocol.UnpackTransponder(
						RData,
						0,
						out LedRed,
						out Relais);
				}
				catch(RwProtocolException)
				{
					// try once more
					try
					{
						SendCommandSync(
							out RData,
							PhysicalAddress,
							ModulAddress,
							(byte) RwProtocol.RwLengthEnum.read_eeeprom_C,
							(byte) RwProtocol.RwCommandEnum.read_eeeprom,
							CommData);
					}
					catch(RwProtocolException ex)
					{
						throw ex;
					}

					try
					{
						TransponderID = RwProtocol.UnpackTransponder(
							RData,
							0,
							out LedRed,
							out Relais);
					}
					catch(RwProtocolException ex)
					{
						throw ex;
					}
				}
			}
			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		/// <summary>
		/// Same read with the LED and relay flags thrown away.
		/// </summary>
		public void SyncReadEEPromData(
			string PhysicalAddress,
			UInt16 ModulAddress,
			UInt16 MemoryAddress,
			out long TransponderID)
		{
			bool LedRed, Relais;
			SyncReadEEPromData(PhysicalAddress, ModulAddress, MemoryAddress, out TransponderID, out LedRed, out Relais);
		}
		public void SyncReadEEPromData(
			UInt16 MemoryAddress,
			out long TransponderID,
			out bool LedRed,
			out bool Relais)
		{
			SyncReadEEPromData(ActualPhysicalAddress, ActualModulAddress, MemoryAddress, out TransponderID, out LedRed, out Relais);
		}
		public void SyncReadEEPromData(
			UInt16 MemoryAddress,
			out long TransponderID)
		{
			bool LedRed, Relais;
			SyncReadEEPromData(ActualPhysicalAddress, ActualModulAddress, MemoryAddress, out TransponderID, out LedRed, out Relais);
		}
		
		public void SyncWriteMaster(
			string PhysicalAddress,
			UInt16 ModulAddress,
			long Master)
		{
			// Make sure we are connected to the right modul
			if(!IsConfigurationValid)
			{
				Connect(PhysicalAddress, ModulAddress);
			}
			else if((configuration.PhysicalAddress != PhysicalAddress)
				||
				(configuration.ModulAddress != ModulAddress))
			{
				Connect(PhysicalAddress, ModulAddress);
			}

			// MasterCount is fixed at 1 in ModulConfiguration, so this passes for any
			// configuration built here.
			if(configuration.MasterCount < 1)
			{
				throw new ArgumentOutOfRangeException("No Master possible for this Modul!");
			}

			// The same master is written to addresses 0, 1 and 2, with LedRed and Relais false;
			// these three slots come before the first user at address 3.
			SyncWriteEEPromData(PhysicalAddress, ModulAddress, 0x0000, Master, false, false);
			SyncWriteEEPromData(PhysicalAddress, ModulAddress, 0x0001, Master, false, false);
			SyncWriteEEPromData(PhysicalAddress, ModulAddress, 0x0002, Master, false, false);
		}
		public void SyncWriteMaster(
			long Master)
		{
			SyncWriteMaster(
				ActualPhysicalAddress,
				ActualModulAddress,
				Master);
		}
		public void SyncReadMaster(
			string PhysicalAddress,
			UInt16 ModulAddress,
			out long Master)
		{
			// Make sure we are connected to the right modul
			if(!IsConfigurationValid)
			{
				Connect(PhysicalAddress, ModulAddress);
			}
			else if((configuration.PhysicalAddress != PhysicalAddress)
				||
				(configuration.ModulAddress != ModulAddress))
			{
				Connect(PhysicalAddress, ModulAddress);
			}

			if(configuration.MasterCount < 1)
			{
				throw new ArgumentOutOfRangeException("No Master possible for this Modul!");
			}

			// Reads only the copy at address 0; the copies at 1 and 2 are not compared.
			SyncReadEEPromData(PhysicalAddress, ModulAddress, 0x0000, out Master);
		}
		public void SyncReadMaster(out long Master)
		{
			SyncReadMaster(ActualPhysicalAddress, ActualModulAddress, out Master);
		}
		public void SyncWriteUser(
			string PhysicalAddress,
			UInt16 ModulAddress,
			int UserNumber,
			long User,
			bool LedRed,
			bool Relais)
		{
			// Check Parameters
			if(UserNumber < 0)
				throw new ArgumentOutOfRangeException("UserNumber must not be negative");

			// make sure we are connected to the right modul
			if(!IsConfigurationValid)
			{
				Connect(PhysicalAddress, ModulAddress);
			}
			else if((configuration.PhysicalAddress != PhysicalAddress)
				||
				(configuration.ModulAddress != ModulAddress))
			{
				Connect(PhysicalAddress, ModulAddress);
			}

			// check user count according to modul configuration
			if(UserNumber >= configuration.TransponderCount)
			{
				throw new ArgumentOutOfRangeException("UserNumber is greater than allowed in modul configuration. UserCount=" + 
					configuration.TransponderCount.ToString());
			}

			if(configuration.MasterCount == 0)
			{
				SyncWriteEEPromData(
					PhysicalAddress,
					ModulAddress,
					(ushort) (UserNumber + 0),
					User,
					LedRed,
					Relais);
			}
			else
			{
				// With masters present, user n lives at n + 3: user 0 at 3, user 1129 at 1132.
				SyncWriteEEPromData(
					PhysicalAddress,
					ModulAddress,
					(ushort) (UserNumber + 3),
					User,
					LedRed,
					Relais);
			}
		}
		public void SyncWriteUser(
			int UserNumber,
			long User,
			bool LedRed,
			bool Relais)
		{
			SyncWriteUser(
				ActualPhysicalAddress,
				ActualModulAddress,
				UserNumber,
				User,
				LedRed,
				Relais);
		}
		public void SyncReadUser(
			string PhysicalAddress,
			UInt16 ModulAddress,
			int UserNumber,
			out long User,
			out bool LedRed,
			out bool Relais)
		{
			// Check Parameters
			if(UserNumber < 0)
				throw new ArgumentOutOfRangeException("UserNumber must not be negative");

			// make sure we are connected to the right modul
			if(!IsConfigurationValid)
			{
				Connect(PhysicalAddress, ModulAddress);
			}
			else if((configuration.PhysicalAddress != PhysicalAddress)
				||
				(configuration.ModulAddress != ModulAddress))
			{
				Connect(PhysicalAddress, ModulAddress);
			}

			// check user count according to modul configuration
			if(UserNumber >= configuration.TransponderCount)
			{
				throw new ArgumentOutOfRangeException("UserNumber is greater than allowed in modul configuration. UserCount=" + 
					configuration.TransponderCount.ToString());
			}

			if(configuration.MasterCount == 0)
			{
				SyncReadEEPromData(
					PhysicalAddress,
					ModulAddress,
					(ushort) (UserNumber + 0),
					out User,
					out LedRed,
					out Relais);
			}
			else
			{
				SyncReadEEPromData(
					PhysicalAddress,
					ModulAddress,
					(ushort) (UserNumber + 3),
					out User,
					out LedRed,
					out Relais);
			}
		}
		public void SyncReadUser(
			int UserNumber,
			out long User,
			out bool LedRed,
			out bool Relais)
		{
			SyncReadUser(
				ActualPhysicalAddress,
				ActualModulAddress,
				UserNumber,
				out User,
				out LedRed,
				out Relais);
		}

		public void SyncReadLog(
			string PhysicalAddress,
			UInt16 ModulAddress,
			int LogNumber,
			out long Log,
			out bool LedRed,
			out bool Relais)
		{
			// Check Parameters
			if(LogNumber < 0)
				throw new ArgumentOutOfRangeException("LogNumber must not be negative");

			// make sure we are connected to the right modul
			if(!IsConfigurationValid)
			{
				Connect(PhysicalAddress, ModulAddress);
			}
			else if((configuration.PhysicalAddress != PhysicalAddress)
				||
				(configuration.ModulAddress != ModulAddress))
			{
				Connect(PhysicalAddress, ModulAddress);
			}

			// check user count according to modul configuration
			if(LogNumber >= configuration.LogCount)
			{
				throw new ArgumentOutOfRangeException("LogNumber is greater than allowed in modul configuration. LogCount=" + 
					configuration.LogCount.ToString());
			}

			UInt16 LogMemoryAddress;

			// Memory Size counts from 1
			LogMemoryAddress = (UInt16) (configuration.MemorySize - 1);
			// LogPointer counts from 0 and identifies the last written Log
			LogMemoryAddress -= configuration.LogPointer;
			// first increment for first position
			LogMemoryAddress++;
			// add number of Log we have to go forward
			LogMemoryAddress += (ushort) LogNumber;
			// has to be inside the Log count area
			if(LogMemoryAddress >= configuration.MemorySize)
			{
				// A single subtraction of LogCount keeps the address in the log area 1142 to 1167,
				// because LogNumber is already below LogCount.
				LogMemoryAddress -= configuration.LogCount;
			}

			SyncReadEEPromData(
				PhysicalAddress,
				ModulAddress,
				LogMemoryAddress,
				out Log,
				out LedRed,
				out Relais);
		}
		public void SyncReadLog(
			int LogNumber,
			out long Log,
			out bool LedRed,
			out bool Relais)
		{
			SyncReadLog(
				ActualPhysicalAddress,
				ActualModulAddress,
				LogNumber,
				out Log,
				out LedRed,
				out Relais);
		}


		// ----------------------------------------------------
		// RecHandler
		// ----------------------------------------------------
		void RwFS00x7_RecData(object sender, EventArgsRwProtocolReceive e)
		{
			// Set Relais LED
			if(e.Command == (byte) RwProtocol.RwCommandEnum.set_relais_led)
				if(this.SetRelaisLedDelegateEvent != null)
				{
					// Copies the addressing, the result and the exception of the received frame;
					// no payload is decoded for this command.
					EventArgsRwFS00x7 _e = new EventArgsRwFS00x7();
					_e.PhysicalAddress = e.PhysicalAddress;
					_e.ModulAddress = e.ModulAddress;
					_e.Result = e.Result;
					_e.ex = e.CommRecData.Exception;
					this.SetRelaisLedDelegateEvent(this, _e);
				}

			// Read Transponder Data
			if(e.Command == (byte) RwProtocol.RwCommandEnum.read_transponder)
				if(this.ReadTransponderDataDelegateEvent != null)
				{
					EventArgsRwFS00x7_ReadTransponderData _e
						= new EventArgsRwFS00x7_ReadTransponderData();
					_e.PhysicalAddress = e.PhysicalAddress;
					_e.ModulAddress = e.ModulAddress;

					_e.Result = e.Result;
					_e.ex = e.CommRecData.Exception;

					// Stays 0 whenever the result is not OK or the payload cannot be unpacked.
					_e.TransponderID = 0;

					// Only a frame the protocol reports as OK is unpacked; other results go to
					// subscribers unchanged.
					if(e.Result == RwProtocolResult.RwProtocol_OK)
					{
						try
						{
							_e.TransponderID = RwProtocol.UnpackTransponder(
								e.RecData,
								0);
						}
						catch(RwProtocolException)
						{
							// An unpack failure is reported as a checksum result and not thrown,
							// because this runs inside the receive handler.
							_e.Result = RwProtocolResult.RwProtocol_Checksum;
						}
					}


					this.ReadTransponderDataDelegateEvent(this, _e);
				}
		}


		// ----------------------------------------------------
		// Async Communication functions
		// ----------------------------------------------------
		public void AsyncSetRelaisLed(string PhysicalAddress, UInt16 ModulAddress, ModulRelaisLedType ModulRelaisLed)
		{
			byte[] CommData = new byte[] { (byte)ModulRelaisLed };

			try
			{
				// Returns without waiting for a reply; the outcome arrives later through
				// RwFS00x7_RecData and the SetRelaisLed event.
				SendCommand(
					PhysicalAddress, 
					ModulAddress, 
					(byte) RwProtocol.RwLengthEnum.set_relais_led_C, 
					(byte) RwProtocol.RwCommandEnum.set_relais_led, 
					CommData);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}
			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		public void AsyncSetRelaisLed(ModulRelaisLedType ModulRelaisLed)
		{
			AsyncSetRelaisLed(ActualPhysicalAddress, ModulAddress, ModulRelaisLed);
		}

		public void AsyncReadTransponderData(
			string PhysicalAddress,
			UInt16 ModulAddress)
		{
			try
			{
				// The transponder ID comes later through the ReadTransponderData event, not from
				// this call.
				SendCommand(
					PhysicalAddress,
					ModulAddress,
					(byte) RwProtocol.RwLengthEnum.read_transponder_C,
					(byte) RwProtocol.RwCommandEnum.read_transponder);
			}
			catch(RwProtocolException ex)
			{
				throw ex;
			}

			ActualModulAddress = ModulAddress;
			ActualPhysicalAddress = PhysicalAddress;
		}
		public void AsyncReadTransponderData()
		{
			AsyncReadTransponderData(ActualPhysicalAddress, ModulAddress);
		}

		// ----------------------------------------------------
		// Configuration Class
		// ----------------------------------------------------
		public class ModulConfiguration
		{
			/// <summary>
			/// Readonly fields are fixed by the constructor; only LogPointer and ConfigByte can
			/// change afterwards, through internal setters.
			/// </summary>
			public readonly string PhysicalAddress = "";
			public readonly UInt16 ModulAddress;
			public readonly byte ModulVersion;
			public readonly byte ModulType;
			public readonly ModulStatusType ModulStatus;
			/// <summary>
			/// ConfigBlockAddress equals MemorySize (1168), so the configuration block lies at the
			/// first address past the record range 0 to 1167.
			/// </summary>
			public readonly UInt16 ConfigBlockAddress = 0x0490;
			public readonly UInt16 MemorySize = 0x0490;
			public readonly UInt16 LogCount = 0x001A;
			/// <summary>
			/// 1130 user slots at addresses 3 to 1132 sit below the 26 log slots at 1142 to 1167.
			/// </summary>
			public readonly UInt16 TransponderCount = 0x046A;
			public byte MasterCount
			{
				get
				{
					// Constant; SyncWriteUser and SyncReadUser use it to put users after the three
					// master copies.
					return 1;
				}
			}
			UInt16 logPointer;
			public UInt16 LogPointer
			{
				get
				{
					return logPointer;
				}
				internal set
				{
					logPointer = value;
				}
			}
			ConfigByte configByte;
			public ConfigByte ConfigByte
			{
				get
				{
					return configByte;
				}
				internal set
				{
					configByte = value;
				}
			}

			/// <summary>
			/// Used before the first Connect; its ModulAddress of 0 keeps ConfigurationValid false.
			/// </summary>
			public ModulConfiguration()
			{
				this.PhysicalAddress = "";
				this.ModulAddress = 0;
				this.ModulVersion = 0;
				this.ModulType = 0;
				this.ModulStatus = (ModulStatusType) 0;
				this.LogPointer = 0;
				this.ConfigByte = (ConfigByte) 0;
			}
			
			/// <summary>
			/// Built by Connect from the version, status and configuration-block values just read.
			/// </summary>
			public ModulConfiguration(
				string PhysicalAddress,
				UInt16 ModulAddress,
				byte ModulVersion,
				byte ModulType,
				ModulStatusType ModulStatus,
				UInt16 LogPointer,
				ConfigByte ConfigByte)
			{
				this.PhysicalAddress = PhysicalAddress;
				this.ModulAddress = ModulAddress;
				this.ModulVersion = ModulVersion;
				this.ModulType = ModulType;
				this.ModulStatus = ModulStatus;
				this.LogPointer = LogPointer;
				this.ConfigByte = ConfigByte;
			}
		}

		// ----------------------------------------------------
		// Enums
		// ----------------------------------------------------
		[Flags]
		public enum ConfigByte : byte
		{
			/// <summary>
			/// Only these two low bits are written by SyncSetConfigByte, which masks with 0x03.
			/// </summary>
			BistableRelais = 0x01,
			BistableLedRed = 0x02
		}

		[Flags]
		public enum ModulRelaisLedType : byte
		{
			/// <summary>
			/// These four bits have the same values as the low four bits of ModulStatusType.
			/// </summary>
			LedRed = 0x01,
			LedGreen = 0x02,
			Relais = 0x04,
			AllowOffline = 0x08
		}
		
		[Flags]
		public enum ModulStatusType : byte
		{
			LedRed = 0x01,
			LedGreen = 0x02,
			Relais = 0x04,
			AllowOffline = 0x08,
			/// <summary>
			/// The upper four bits appear only in status replies and have no counterpart in
			/// ModulRelaisLedType.
			/// </summary>
			IsTransponder = 0x10,
			DoorOpen = 0x20,
			SabotageOpen = 0x40,
			SabotageChanged = 0x80
		}

		// ----------------------------------------------------
		// Delegates
		// ----------------------------------------------------
		public delegate void RwFS00x7_Delegate(object sender, EventArgsRwFS00x7 e);
		public delegate void RwFS00x7_ReadTransponderDataDelegate(object sender, EventArgsRwFS00x7_ReadTransponderData e);
	}
	
	// ----------------------------------------------------
	// Event Args
	// ----------------------------------------------------
	public class EventArgsRwFS00x7
	{
		/// <summary>
		/// Result is copied from the received frame, except that an unpack failure of a transponder
		/// read is reported as RwProtocol_Checksum.
		/// </summary>
		public RwProtocolResult Result;
		public string PhysicalAddress;
		public UInt16 ModulAddress;
		/// <summary>
		/// Set from the received frame's CommRecData.Exception, so subscribers get communication
		/// errors here and not as thrown exceptions.
		/// </summary>
		public System.Exception ex;
	}
	public class EventArgsRwFS00x7_ReadTransponderData : EventArgsRwFS00x7
	{
		/// <summary>
		/// Zero unless the frame was OK and unpacked without error.
		/// </summary>
		public Int64 TransponderID;
	}

	// ----------------------------------------------------
	// Exception for the FS-70 class
	// ----------------------------------------------------
	public class RwFS00x7Exception : RwProtocolException
	{
		/// <summary>
		/// Derives from RwProtocolException, so callers catching protocol errors also catch this
		/// one.
		/// </summary>
		public RwFS00x7Exception() : base() { }
		public RwFS00x7Exception(string Message) : base(Message) { }
		public RwFS00x7Exception(string Message, Exception innerException) : base(Message, innerException) { }
	}

	public class RwFS00x7ConnectionNotAllowedException : RwFS00x7Exception
	{
		/// <summary>
		/// Thrown by Connect when the status shows the relay switched on and AllowConnectIfRelais
		/// is false.
		/// </summary>
		public RwFS00x7ConnectionNotAllowedException() : base() { }
		public RwFS00x7ConnectionNotAllowedException(string Message) : base(Message) { }
		public RwFS00x7ConnectionNotAllowedException(string Message, Exception innerException) : base(Message, innerException) { }
	}
}
