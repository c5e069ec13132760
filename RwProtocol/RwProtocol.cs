using System;
using IxleRia.Communicate;
namespace IxleRia.Communicate
{
    /// <summary>
    /// Aufzählung der möglichen RS485-Kommunikationsresultate
    /// </summary>
	public enum RwProtocolResult
	{
		RwProtocol_OK			   = 0,  //Kommunikation OK
        RwProtocol_Checksum        = 1,  //Falsche Prüfsumme
        RwProtocol_ResponseIncomplete=2, //Zu wenig Antworttelegramm (Teilweise OK -> RecData, String in LastRecData)
        RwProtocol_NoResponse      = 3,  //Kein Antworttelegramm
        RwProtocol_EchoIncomplete  = 4,  //Echo unvollständig
		RwProtocol_NoEcho		   = 5,  //Kein Echo
        RwProtocol_UnexpectedChar  = 6,  //2te Antworttelegramm (DupAddr?) (Kann und muß ignoriert werden!)
        RwProtocol_WrongEcho       = 7,  //Echo unterscheidet sich vom gesendeten Telegramm
        RwProtocol_TrDataParity    = 8,  //Parity-Fehler in den Transponderdaten (wird erst bei UnpackTransponder geworfen!)
        RwProtocol_SeeInnerException=99  //Nur bei EventArgsRwProtocolReceive, InnerExcepition nachsehen

	}



    /// <summary>
    /// RwProtocol-Exception -> Fehler im RS485-Protokoll
    /// </summary>
	public class RwProtocolException : FenviTorException
	{
		private RwProtocolResult Result;
        /// <summary>
        /// Empfangene Zeichen bei Fehler
        /// </summary>
		private string HistData;

        /// <summary>
        /// Detail-Fehlernummer (RS485Result) 
        /// </summary>
		public RwProtocolResult RS485Result
		{
			get { return Result; }
			set { Result = value; }
		}
        /// <summary>
        /// Konstruktor (leer)
        /// </summary>
		public RwProtocolException()
            : base()
		{
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="Result">RS485Result-Detail-Fehlernummer</param>
		public RwProtocolException(RwProtocolResult Result)
            : base(Result.ToString())
		{
			this.Result=Result;
		}

        /// <summary>
        /// Konstruktor mit zusätzlicher Fehlermeldung
        /// </summary>
        /// <param name="Result">RS485Result-Detail-Fehlernummer</param>
        /// <param name="HistData">Zusätzlicher Fehler-Inhalt (-> ToString liefert die Fehlermeldungen dieser Klasse)</param>
		public RwProtocolException(RwProtocolResult Result, string HistData)
            : base(Result.ToString())
		{
			this.Result=Result;
			this.HistData=HistData;					
		}

        /// <summary>
        /// Inner-Exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="inner">Inner-Exception-Klasse</param>
		public RwProtocolException(string message, RwProtocolException inner)
            : base(message, inner)
		{
			// The inner protocol exception's detail code is kept, so RS485Result stays meaningful
			// after wrapping.
			this.Result=inner.Result;
        }

        /// <summary>
        /// Inner-Exception
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="inner">Exception der geworfen wurde</param>
        public RwProtocolException(string message, System.Exception inner)
            : base(message, inner)
        {
            // A foreign inner exception has no protocol result, so the code points to
            // InnerException.
            this.Result = RwProtocolResult.RwProtocol_SeeInnerException;
        }


        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="message">Fehlermeldung</param>
        public RwProtocolException(string message)
            : base(message)
        {
            this.Result = RwProtocolResult.RwProtocol_SeeInnerException;
        }

        /// <summary>
        /// Ausgabe der Fehlermeldung(inkl. Inner-Messages & HistData)
        /// </summary>
        /// <returns>Fehlermeldung</returns>
		public override string ToString()
		{
			
			System.Text.StringBuilder stb = new System.Text.StringBuilder();
			

			// With HistData, the result name and the logged sent and received frames come before
			// the base text.
			if (HistData!=null && HistData.Length>0)
			{
				stb.Append("\r\n");
				stb.Append(Result.ToString());
				stb.Append("\r\n");
				stb.Append(HistData);
				stb.Append("\r\n");
				stb.Append(base.ToString());

				return stb.ToString();
			}
			else
			{
				return base.ToString();
			}

		}
    }

    /// <summary>
    /// Built through the message-only base constructors, so RS485Result is always
    /// RwProtocol_SeeInnerException.
    /// </summary>
    public class RwProtocolWrongModulTypeException : RwProtocolException
    {
        public RwProtocolWrongModulTypeException()
            :base("Wrong Modul Type")
        {
        }

        public RwProtocolWrongModulTypeException(string Message)
            :base(Message)
        {
        }

        public RwProtocolWrongModulTypeException(string Message,Exception innerException)
            :base(Message,innerException)
        {
        }

    }



    /// <summary>
    /// EventArgs-Klasse für Rück-Meldungen nach dem Senden von RS485-Kommunikationstreibertelegrammen
    /// </summary>
	public class EventArgsRwProtocolReceive : System.EventArgs
	{
        /// <summary>
        /// Ergebnis der Kommunikation
        /// </summary>
        public RwProtocolResult Result;

        /// <summary>
        /// Adresse des Com-Ports
        /// </summary>
        public string PhysicalAddress;

        /// <summary>
        /// Modul-Adresse
        /// </summary>
        public ushort ModulAddress;

        /// <summary>
        /// Ausgelöstes Kommado
        /// </summary>
        public byte Command;

        /// <summary>
        /// Datengroesse
        /// </summary>
        public byte Length;

        /// <summary>
        /// Gesendete Daten (Null bei SyncAufruf)
        /// </summary>
        public byte[] SendData;

        /// <summary>
        /// in diesem Array sind die empfangenen Daten enthalten (immer! -> Prüfung auf Result) !!!
        /// Beim synchronen (SendCommandSync) Kommunikationsart ist RecData schon Empfangen bevor das Event ausgelößt wird -> übergabe kann also entfallen!
        /// </summary>
        public byte[] RecData;

        /// <summary>
        /// EventArgs-Daten des Protokoll-Comport-Sendens
        /// </summary>
        public EventArgsRecData CommRecData;

        
        public EventArgsRwProtocolReceive()
        {
            Result = RwProtocolResult.RwProtocol_OK;
            PhysicalAddress = "";
            ModulAddress = 0;
            Command = 0;
            Length = 0;
            SendData = null;
            RecData = null;
            CommRecData = null;
        }
	
		public EventArgsRwProtocolReceive(RwProtocolResult Result, string PhysicalAddress, ushort ModulAddress, byte Command, byte Length, byte[] SendData, byte[] RecData, EventArgsRecData CommRecData)
		{
			this.Result=Result;
			this.PhysicalAddress=PhysicalAddress;
			this.ModulAddress=ModulAddress;
			this.Command=Command;
			this.Length=Length;
            this.SendData = SendData;
			this.RecData=RecData;
			this.CommRecData=CommRecData;

		}
	}


    /// <summary>
    /// Verbindung mehrerer RS485-Kommunikationstreiber (über eine EventArgsRwProtocolReceive-Klasse) mehrerer RwModul-Klassen mit einer FenviTor-Klasse
    /// Wichtig -> So lange instanziiert halten solange nachträgliche Meldungen von einem Kommunikationstreiber kommen können (nach dem Senden)!!! 
    /// </summary>
    public class RwProtocol
    {
        public delegate void RwProtocolReveiveDelegate(object sender, EventArgsRwProtocolReceive e);

        /// <summary>
        /// Delegate-Objekt (Ereignisbehandlung nach dem Empfang eines RS485-Telegramms)
        /// </summary>
        public event RwProtocolReveiveDelegate RecData;

        public delegate void RwProtocolExceptionDelegate(object sender, RwProtocolException ex,ref bool retry);

        /// <summary>
        /// RwProtocol-Exception -> Fehler im RS485-Protokoll
        /// </summary>
        public event RwProtocolExceptionDelegate ProtocolException;

        /// <summary>
        /// Delegate-Objekt (Ereignisbehandlung Überwachung Busübernahme (3 Sekunden ohne erfolgreichen Empfang)
        /// </summary>
        public event EventHandler Offline;

        /// <summary>
        /// Delegate-Objekt (Ereignisbehandlung Überwachung Busübernahme (Online))
        /// </summary>
        public event EventHandler Online;

      

        /// <summary>
        /// FenviTor-Kommunikations-Instanz
        /// </summary>
        protected FenviTor fenviTor;
        
        
        /// <summary>
        /// Die Adresse des zuletzt angesprochenen Com-Ports
        /// </summary>
        protected  string LastPhysicalAddress="";
        
        /// <summary>
        /// Die ModulAdresse des zuletzt angesprochenen Moduls
        /// </summary>
        protected  ushort LastModulAddress;
        

        protected byte LastCommand;
        protected byte LastLength;
        protected byte[] LastSendData;

        protected byte[] LastCommandData=new byte[0]; // Gesendetes Telegramm 
        
        protected byte[] LastRecData; //Telegrammteil der Empfangen-Telegramm (Echo) -> bei retry und RecDataFalse muss empfangen Telegramm hier Null aufgesetzt werden




        protected int DefaultTimeout=200; // Default-Timeout beim Kommunikationssenden
        protected int syncRetries =10; //Anzahl der Retries für Synchrone Lesebefehle

        /// <summary>
        /// Telegrammlängen (Bytes auf der Leitung für Echo + Antwort, weniger 2)
        /// </summary>
        public enum RwLengthEnum
        {
            /// <summary>
            /// Each value is the total line length (echo + response) minus 2, and it goes into
            /// frame byte 1. Example: read_transponder_C = 12 means 14 bytes are expected in all.
            /// </summary>
            set_relais_led_C = 6,
            set_offline_timer_C = 8,
            read_transponder_C = 12,
            read_eeeprom_C = 14,
            write_eeprom_C = 14
        }

        /// <summary>
        /// Kommandos der Endgeräte
        /// </summary>
        public enum RwCommandEnum
        {
            set_relais_led = 0x81,
            set_offline_timer = 0x82,
            read_eeeprom = 0x84,
            write_eeprom = 0x85,
            read_transponder = 0x88
        }

        /// <summary>
        /// Konstruktor
        /// </summary>
        public RwProtocol()
        {

            //Initialisierung des Onbus-Überwachungstimers      
            OnRecTimer = new System.Windows.Forms.Timer();
            // 1 ms interval, so queued receive events are raised on the next timer tick rather
            // than inside the FenviTor callback.
            OnRecTimer.Interval = 1;
            OnRecTimer.Tick+=new EventHandler(OnRecTimer_Tick);
            
            OnOfflineTimer=new System.Windows.Forms.Timer();
            // Offline fires after 3 s without a successful receive. It fires only while monitoring
            // is running.
            OnOfflineTimer.Interval=3000;//3Sekunden
            OnOfflineTimer.Tick+=new EventHandler(OnOfflineTimer_Tick);

        }



        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="fenviTor">FenviTor-Kommunikations-Instanz</param>
        public RwProtocol(FenviTor fenviTor) :this()
        {
            this.FenviTor=fenviTor;
        }


        private void OnOfflineTimer_Tick(object sender, EventArgs e)
        {
            // Disabled before raising, so Offline fires once per monitoring period. OnOnline
            // re-arms it.
            OnOfflineTimer.Enabled=false;
            OnOffline();

        }
        protected virtual void OnOffline()
        {
            if(Offline!=null)
            {
                Offline(this, new EventArgs());
            }

        }
        protected virtual void OnOnline()
        {
            // Enabling here starts the Offline monitoring that the receive paths restart.
            OnOfflineTimer.Enabled=true;
            if(Online!=null)
            {
                Online(this, new EventArgs());
            }
            
        }
        #region OnReceive-Event-Threadsafe-Verzögert

        /// <summary>
        /// Timer für das verzögerte Auslösen des RecData-Events nach einem Empfang
        /// </summary>
        private System.Windows.Forms.Timer OnRecTimer;

        /// <summary>
        /// Daten des OnRecTimers (nachgelagerte Events nach Empfang, der Reihe nach)
        /// </summary>
        private System.Collections.Generic.Queue<EventArgsRwProtocolReceive> OnRecEvents=new System.Collections.Generic.Queue<EventArgsRwProtocolReceive>();
        private System.Windows.Forms.Timer OnOfflineTimer;

        /// <summary>
        /// Verzögertes Auslösen des RecData-Events; bei erfolgreichem Empfang wird die Offline-Überwachung neu gestartet
        /// </summary>
        private void OnRecTimer_Tick(object sender, EventArgs e)
        {
            // One queued result is raised per tick, in arrival order. The timer stays on while
            // more are waiting. Because this is a WinForms timer, RecData is raised on the thread
            // running the message loop.
            EventArgsRwProtocolReceive OnRecEvent=OnRecEvents.Dequeue();
            OnRecTimer.Enabled=OnRecEvents.Count>0;

            // Only a successful result restarts the Offline countdown, and only once monitoring
            // has been started.
            if(OnRecEvent.Result == RwProtocolResult.RwProtocol_OK && OnOfflineTimer.Enabled)
            {
                OnOfflineTimer.Enabled=false;
                OnOfflineTimer.Enabled=true;
            }
            
            if(RecData!=null)
            {
                RecData(this, OnRecEvent);
            }

        }

        #endregion
		
        #region public FenviTor FenviTor

        public FenviTor FenviTor
        {
            get
            {
                return fenviTor;	
            }
            set
            {
                // Detaching from the old instance first means a replaced FenviTor no longer
                // delivers replies to this object. Setting null only detaches.
                if(fenviTor!=null)
                {
                    fenviTor.RecData-=new FenviTor.RecDataDelegate(FenviTor_RecData);
                }
                fenviTor=value;
                if(fenviTor!=null)
                {
                    fenviTor.RecData+=new FenviTor.RecDataDelegate(FenviTor_RecData);
                }
            }
        }

        #endregion


        /// <summary>
        /// Funktion zur threadsicheren Event-Weiterleitung (selber Thread)
        /// </summary>
        /// <param name="e">Empfangsdaten für das RecData-Event</param>
        protected void OnRecData(EventArgsRwProtocolReceive e)
        {
            // Without a RecData subscriber the result is dropped, not queued. A handler attached
            // later never sees it.
            if(RecData!=null)
            {
                OnRecEvents.Enqueue(e);
                OnRecTimer.Enabled=true;
            }
        }

		#region FenviTor_RecData -> Empfangenes Daten weiterverarbeiten

		/// <summary>
		/// Empfang von einem Kommunikationsobjekt (nach Senden)
		/// </summary>
		private void FenviTor_RecData(object sender, EventArgsRecData e)
		{
			byte[] RecData=null;
            byte[] Overhead=null;
			
			// The FenviTor instance is shared by several protocol objects. Only replies to frames
			// this instance sent are handled.
			if(e.Owner!=this)
				return;

            
            if(e.Exception!=null)
            {
                // Kommunikationsfehler (Comm-Exception ist im Owner)
                OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_SeeInnerException, LastPhysicalAddress, LastModulAddress, LastCommand, LastLength, LastSendData, null, e));
                return;

            }
			// The checks run in this order, and the first one that fails decides the single event
			// queued. Only the oversize case queues a second event (UnexpectedChar) after OK or
			// Checksum.
			if(e.Data!=null)
			{
				//Echo-Prüfung

				if(!ByteArray.Compare(e.Data,LastCommandData))
				{
					// Echo nicht o.k.
                    OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_WrongEcho, LastPhysicalAddress, LastModulAddress, LastCommand, LastLength, LastSendData, null, e));
                    return;

				}	
			
				if(e.Data.Length==0)
				{
                    OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_NoEcho, LastPhysicalAddress, LastModulAddress, LastCommand, LastLength, LastSendData, null, e));
                    return;
                }

				if(e.Data.Length<LastCommandData.Length)
				{
                    OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_EchoIncomplete, LastPhysicalAddress, LastModulAddress, LastCommand, LastLength, LastSendData, null, e));
                    return;
                }
				
				if (e.Data.Length==LastCommandData.Length)
				{
                    OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_NoResponse, LastPhysicalAddress, LastModulAddress, LastCommand, LastLength, LastSendData, null, e));
                    return;
				
				}

				// For an incomplete response, everything after the echo is still handed over in
				// RecData.
				if (e.Data.Length<LastLength+2)
				{
                    //Response kuerzer als Minimal-Anzahl an Daten
                    ByteArray.Copy(e.Data,LastCommandData.Length,ref RecData,0);
                    OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_ResponseIncomplete, LastPhysicalAddress, LastModulAddress, LastCommand, LastLength, LastSendData, RecData, e));
                    return;
                
				}else if (e.Data.Length>LastLength+2) //Überlagern zweier Informationen in die Antwort hinein -> ?2te unnötige Info von Kommunikationstreiber (NumExc)?
				{
                    //Restinformationen nach dem OK - (ignorieren) -> Kann ignoriert werden -> stellt kein Fehler beim Empfang dar)
                    ByteArray.Copy(e.Data,LastLength+2,ref Overhead,0);
                }

                ByteArray.Copy(e.Data,LastCommandData.Length,ref RecData,0,LastLength+2-LastCommandData.Length);

				// This is the same checksum position as in SendCommandSync: index LastLength+1,
				// over bytes 1..LastLength.
				if(CalcChecksum(e.Data,LastLength+1)==e.Data[LastLength+1])
				{
                    OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_OK, LastPhysicalAddress, LastModulAddress, LastCommand, LastLength, LastSendData, RecData, e));
                }
                else //Falsche Prüfsumme
				{
                    OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_Checksum, LastPhysicalAddress, LastModulAddress, LastCommand, LastLength, LastSendData, RecData, e));
                }

                if (Overhead!=null)
				{
                    OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_UnexpectedChar, LastPhysicalAddress, LastModulAddress, LastCommand, LastLength, LastSendData, RecData, e));
                    return;

				}		

			}else{
                OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_NoEcho, LastPhysicalAddress, LastModulAddress, LastCommand, LastLength, LastSendData, null, e));
            }


        }

		#endregion


		#region DefaultTimeoutValue

		public int DefaultTimeoutValue
		{
			get 
			{return DefaultTimeout;}
			set
			{
				this.DefaultTimeout=value;
				}

		}


		#endregion

        #region SyncRetries (Retries bei SendcommandSync)

        public int SyncRetries
        {
            get
            { return syncRetries; }
            set
            {
                 this.syncRetries=value;
            }

        }


        #endregion

        /// <summary>
        /// Berechnung der Prüfsumme
        /// </summary>
        /// <param name="Data">Sendedaten</param>
        /// <param name="Count">Anzahl an Sendedaten (ohne Prüfsumme)</param>
        /// <returns>Prüfsumme</returns>
        protected byte CalcChecksum(byte[] Data,int Count)
        {

            // Checksum over Data[1]..Data[Count-1]. Index 0 is the '*' frame start and is skipped.
            // Each step XORs in the byte, then shifts left by one. The bit shifted out of the byte
            // is dropped, and bit 0 becomes its inverse (the +1 is added only when the top bit was
            // 0). Example frame 2A 07 00 01 00: the running value goes 0x0F, 0x1F, 0x3D, 0x7B, so
            // the checksum byte is 0x7B.
            byte cs=0;

            for(int i=1;i<Count;i++) //i=0 -> FrameStart
            {

                cs^=Data[i];
                if(cs>=128)
                {
                    cs<<=1;

                }else{
                    cs<<=1;
                    cs++;
                }
            }

            return cs;
        }



        #region SendCommand (Befehl mit Subadresse)


        /// <summary>
        /// Senden von Daten an eine ModulAdresse (ohne Rückantwort) -> 1kommando + n-Daten)
        /// </summary>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">Endgerätadresse</param>
        /// <param name="Length">Byte-Länge der zu verarbeitenden Daten</param>
        /// <param name="Command">Kommando-Wort an der Endgeräteadresse (Subbau 0=Endgeräte, 1-9= nachgeschalterer Subbaus)</param>
        /// <param name="Data">Zu sendende Daten an die Modul-Adresse</param>
        /// <param name="msTimeoutValue">Timeout-Wert für Empfangsüberwachung Kommunikation (tritt nur auf falls Peripherie ausgesteckt oder defekt ist)</param>
		public void SendCommand(string PhysicalAddress, ushort ModulAddress, byte Length, byte Command, byte[] Data, int msTimeoutValue)
		{

			byte[] SendData;

			
			if(Data!=null)
			{
				// Frame layout: '*', Length, address high byte, address low byte, Command,
				// Data..., checksum. Without data the frame is 6 bytes and the checksum is at
				// index 5.
				SendData=new byte[6+Data.Length];
				Data.CopyTo(SendData,5);
			}else
			{
				SendData=new byte[6];

			}

			SendData[0]=(byte)'*';
			SendData[1]=Length;
			SendData[2]=(byte)(ModulAddress>>8);
			SendData[3]=(byte)(ModulAddress&0xff);
			SendData[4]=Command;
			// The checksum is computed last, after every other byte has been written, and it
			// excludes itself.
			SendData[SendData.Length-1]=CalcChecksum(SendData,SendData.Length-1);

			
			// The asynchronous reply in FenviTor_RecData is judged against these Last* values. A
			// second SendCommand before that reply arrives replaces them.
			LastPhysicalAddress=PhysicalAddress;
			LastModulAddress=ModulAddress;
			LastCommand=Command;
			LastLength=Length;
			
			if(Data==null)
			{
				LastSendData=null;
			}else{
				// A clone, so later changes by the caller to Data do not alter what the receive
				// event reports as SendData.
				LastSendData=(byte[])Data.Clone();
			}

			// The reply check compares against this exact frame. The echo is expected to repeat it
			// byte for byte before the response.
			LastCommandData=SendData;	
			LastRecData=null;


            // The last argument is the total byte count expected on the line, echo plus response.
            // That is the frame's Length+2, e.g. 14 for read_transponder_C.
            fenviTor.SendData(this,SendData,PhysicalAddress,msTimeoutValue, Length+2);
		
		}

        /// <summary>
        /// Senden von Daten an eine ModulAdresse (ohne Rückantwort) -> 1kommando + n-Daten)
        /// </summary>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">Endgerätadresse</param>
        /// <param name="Length">Byte-Länge der zu verarbeitenden Daten</param>
        /// <param name="Command">Kommando-Wort an der Endgeräteadresse (Subbau 0=Endgeräte, 1-9= nachgeschalterer Subbaus)</param>
        /// <param name="Data">Zu sendende Daten an die Modul-Adresse</param>
        public void SendCommand(string PhysicalAddress, ushort ModulAddress, byte Length, byte Command, byte[] Data)
        {
            SendCommand(PhysicalAddress, ModulAddress, Length, Command, Data, DefaultTimeout);	
        }

        /// <summary>
        /// Senden von Daten an eine ModulAdresse (ohne Rückantwort) -> 1kommando + n-Daten)
        /// </summary>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">Endgerätadresse</param>
        /// <param name="Length">Byte-Länge der zu verarbeitenden Daten</param>
        /// <param name="Command">Kommando-Wort an der Endgeräteadresse (Subbau 0=Endgeräte, 1-9= nachgeschalterer Subbaus)</param>
        /// <param name="msTimeoutValue">Timeout-Wert für Empfangsüberwachung Kommunikation (tritt nur auf falls Peripherie ausgesteckt oder defekt ist)</param>
		public  void SendCommand(string PhysicalAddress, ushort ModulAddress, byte Length, byte Command, int msTimeoutValue)
		{
			SendCommand(PhysicalAddress,ModulAddress,Length,Command,null,msTimeoutValue);	
		}

        /// <summary>
        /// Senden von Daten an eine ModulAdresse (ohne Rückantwort) -> 1kommando + n-Daten)
        /// </summary>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">Endgerätadresse</param>
        /// <param name="Length">Byte-Länge der zu verarbeitenden Daten</param>
        /// <param name="Command">Kommando-Wort an der Endgeräteadresse (Subbau 0=Endgeräte, 1-9= nachgeschalterer Subbaus)</param>
        public void SendCommand(string PhysicalAddress, ushort ModulAddress, byte Length, byte Command)
        {
            SendCommand(PhysicalAddress, ModulAddress, Length, Command, null, DefaultTimeout);	
        }



        #endregion


        private void ThrowProtocolException(ref int TryCount, RwProtocolException ex)
        {
            // The ProtocolException handler may set retry to true. Then nothing is thrown and
            // tryCount is reset to 0, so the retry budget starts over (1 after the loop-end
            // increment). With no handler, or retry left false, ex is thrown to the caller.
            bool retry=false;
            if(this.ProtocolException!=null)
            {
                ProtocolException(this,ex,ref retry);
            }
            if(!retry)
                throw ex;
            else
                TryCount=0;
        }

        #region SendCommandSync

        /// <summary>
        /// Senden von Daten an eine ModulAdresse (ohne Rückantwort) -> 1kommando + n-Daten)
        /// </summary>
        /// <param name="RecData">Empfangene Zeichen</param>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">Endgerätadresse</param>
        /// <param name="Length">Byte-Länge der zu verarbeitenden Daten</param>
        /// <param name="Command">Kommando-Wort an der Endgeräteadresse (Subbau 0=Endgeräte, 1-9= nachgeschalterer Subbaus)</param>
        /// <param name="Data">Zu sendende Daten an die Modul-Adresse</param>
        /// <param name="msTimeoutValue">Timeout-Wert für Empfangsüberwachung Kommunikation (tritt nur auf falls Peripherie ausgesteckt oder defekt ist)</param>
        public virtual void SendCommandSync(out byte[] RecData, string PhysicalAddress, ushort ModulAddress, byte Length, byte Command, byte[] Data, int msTimeoutValue)
        {
            byte[] SendData,rBuff=null;
            byte[] Overhead=null;
            bool RetVal;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();


            if(Data!=null)
            {
                SendData=new byte[6+Data.Length];
                Data.CopyTo(SendData,5);
            }else
            {
                SendData=new byte[6];

            }

            SendData[0]=(byte)'*';
            SendData[1]=Length;
            SendData[2]=(byte)(ModulAddress>>8);
            SendData[3]=(byte)(ModulAddress&0xff);
            SendData[4]=Command;
            SendData[SendData.Length-1]=CalcChecksum(SendData,SendData.Length-1);


            LastPhysicalAddress=PhysicalAddress;
            LastModulAddress=ModulAddress;
            LastCommand=Command;
            LastLength=Length;

            if(Data==null)
            {
                LastSendData=null;
            }else{
                LastSendData=(byte[])(Data.Clone());
            }

            LastCommandData=SendData;	
            LastRecData=null;
            RecData=null;

            int tryCount=0;
            while(true)
            {
                try
                {
                    RetVal= fenviTor.SendDataSync(this,out rBuff,SendData,PhysicalAddress,msTimeoutValue, Length+2);
                }
                catch(FenviTorConnectionLostException)
                {
                    fenviTor.Reconnect();
                    continue;
                }
                
                if (RetVal) //Echo in Com-Peripherie -> ACHTUNG: Es wird nicht geprüft, ob die Länge des Echos stimmt -> (aber im Normalfall !!!)
                {
                    sb.Append("Sent: ");
                    sb.Append(HexString.ToHexString(SendData,'.'));
                    sb.Append("\r\n");
                    sb.Append("Rec: ");
                    sb.Append(HexString.ToHexString(rBuff,'.'));
                    sb.Append("\r\n");

                    // Any reply whose length differs from the sent frame counts as a try here, and
                    // the increment at the loop end counts again. One such pass therefore advances
                    // tryCount by 2.
                    if(rBuff.Length!=SendData.Length) //ResponseIncomplete, ResonseEcho-Incomplete
                    {
                        tryCount++;
                        // With the default syncRetries of 10, this back-off runs for tryCount 5 to
                        // 9. It sleeps (tryCount-4) times 40 ms: 40 ms at 5, 200 ms at 9. DoEvents
                        // keeps the message loop, and so the WinForms timers, running during the
                        // wait.
                        if(tryCount >= syncRetries-5 && tryCount < syncRetries)
                        {
                            for(int i=syncRetries-6;i<tryCount;i++)
                            {
                                System.Threading.Thread.Sleep(40);
                                System.Windows.Forms.Application.DoEvents();
                            }
                        }
                    }

                }
                // The received buffer is evaluated only when SendDataSync returns false or
                // tryCount has passed syncRetries-1. While it returns true and tryCount is still
                // below that, nothing below runs and the same frame is sent again.
                if(RetVal==false || tryCount>(syncRetries-1))
                {
                    //Kommunikationsfehler bei Senden (do-while-retry)

                    if (rBuff==null)
                    { //kein Echo ist da

                        RecData = null;
                        ThrowProtocolException(ref tryCount, new RwProtocolException(RwProtocolResult.RwProtocol_NoEcho,sb.ToString()));
                    }else if(!ByteArray.Compare(rBuff,SendData))
                    { // Echo nicht o.k.


                        // Wrong echo and wrong checksum are retried quietly until tryCount passes
                        // syncRetries/2+2 (7 for the default of 10). Every other failure below is
                        // reported at once.
                        if (tryCount>(syncRetries/2+2))
                        {
                            RecData = (byte[])rBuff.Clone();
                            ThrowProtocolException(ref tryCount, new RwProtocolException(RwProtocolResult.RwProtocol_WrongEcho,sb.ToString()));
                        }
                        else
                        { // nachfolgend wird retried
                            if (tryCount>0)
                                System.Threading.Thread.Sleep(40);
                            if (tryCount>2)
                                System.Threading.Thread.Sleep(40);
                            System.Windows.Forms.Application.DoEvents();
                        }
				
                    }
                    else if(rBuff.Length==0)
                    {
                        ThrowProtocolException(ref tryCount, new RwProtocolException(RwProtocolResult.RwProtocol_NoEcho,sb.ToString()));
                        
                    }else if(rBuff.Length<SendData.Length)
                    {
                        ThrowProtocolException(ref tryCount, new RwProtocolException(RwProtocolResult.RwProtocol_EchoIncomplete,sb.ToString()));
                    }else if (rBuff.Length==SendData.Length)
                    {
                        ThrowProtocolException(ref tryCount, new RwProtocolException(RwProtocolResult.RwProtocol_NoResponse,sb.ToString()));
                
                    }else if (rBuff.Length<Length+2)
                    {
                        //Response kuerzer als Minimal-Anzahl an Daten
                        RecData = (byte[])rBuff.Clone();
                        ThrowProtocolException(ref tryCount, new RwProtocolException(RwProtocolResult.RwProtocol_ResponseIncomplete,sb.ToString()));
				
                    }else { //Daten sind alle gut angekommen
				
                        //Test auf ungewöhnliche ZusatzDaten
                        if (rBuff.Length>Length+2)
                        { //Restinformationen nach dem OK - (ignorieren) -> Kann ignoriert werden -> stellt kein Fehler beim Empfang dar)
                            ByteArray.Copy(rBuff,Length+2,ref Overhead,0);
                            // Extra bytes beyond Length+2 only raise an UnexpectedChar event. The
                            // call still goes on to check the checksum and can return normally.
                            OnRecData(new EventArgsRwProtocolReceive(RwProtocolResult.RwProtocol_UnexpectedChar, PhysicalAddress, ModulAddress, Command, Length, SendData, null, new EventArgsRecData(this, "MekRS485", PhysicalAddress,null,Overhead,0,null,RetVal)));
                        }
                        // The response is the part after the echo, up to Length+2 bytes in all.
                        // Its last byte is the checksum. Example: Length 7 with no data sends 6
                        // bytes and yields 3 bytes of RecData.
                        ByteArray.Copy(rBuff,SendData.Length,ref RecData,0,Length+2-SendData.Length);

                        // The checksum covers everything on the line from index 1 up to Length,
                        // which is echo and response together. The checksum byte itself sits at
                        // index Length+1.
                        if(CalcChecksum(rBuff,Length+1)==rBuff[Length+1])
                        {
                            // Disabling and re-enabling restarts the 3 s Offline countdown. This
                            // happens only when monitoring was already started by OnOnline.
                            if (this.OnOfflineTimer.Enabled)
                            {
                                OnOfflineTimer.Enabled=false;
                                OnOfflineTimer.Enabled=true;
                            }
                            return; // alles o.k.
                        
                        }else{
                            // Falsche Prüfsumme -> Neuer Loop-Versuch
                            if (tryCount>(syncRetries/2+2))
                            {
                                ThrowProtocolException(ref tryCount, new RwProtocolException(RwProtocolResult.RwProtocol_Checksum,sb.ToString()));
                            }
                            else
                            { // nachfolgend wird retried
                                if (tryCount>0)
                                    System.Threading.Thread.Sleep(40);
                                if (tryCount>2)
                                    System.Threading.Thread.Sleep(40);
                                System.Windows.Forms.Application.DoEvents();
                            }
                        }
                    }
                }
                tryCount++;
            }
        }


        /// <summary>
        /// Senden von Daten an eine ModulAdresse (ohne Rückantwort) -> 1kommando + n-Daten)
        /// </summary>
        /// <param name="RecData">Empfangene Zeichen</param>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">Endgerätadresse</param>
        /// <param name="Length">Byte-Länge der zu verarbeitenden Daten</param>
        /// <param name="Command">Kommando-Wort an der Endgeräteadresse (Subbau 0=Endgeräte, 1-9= nachgeschalterer Subbaus)</param>
        /// <param name="Data">Zu sendende Daten an die Modul-Adresse</param>
        public void SendCommandSync(out byte[] RecData, string PhysicalAddress, ushort ModulAddress, byte Length, byte Command, byte[] Data)
        {
            SendCommandSync(out RecData, PhysicalAddress, ModulAddress, Length, Command, Data, DefaultTimeout);	
        }

        /// <summary>
        /// Senden von Daten an eine ModulAdresse (ohne Rückantwort) -> 1kommando + n-Daten)
        /// </summary>
        /// <param name="RecData">Empfangene Zeichen</param>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">Endgerätadresse</param>
        /// <param name="Length">Byte-Länge der zu verarbeitenden Daten</param>
        /// <param name="Command">Kommando-Wort an der Endgeräteadresse (Subbau 0=Endgeräte, 1-9= nachgeschalterer Subbaus)</param>
        /// <param name="msTimeoutValue">Timeout-Wert für Empfangsüberwachung Kommunikation (tritt nur auf falls Peripherie ausgesteckt oder defekt ist)</param>
        public void SendCommandSync(out byte[] RecData, string PhysicalAddress, ushort ModulAddress, byte Length, byte Command,int msTimeoutValue)
        {
            SendCommandSync(out RecData, PhysicalAddress, ModulAddress, Length, Command, null, msTimeoutValue);	
        }

        /// <summary>
        /// Senden von Daten an eine ModulAdresse (ohne Rückantwort) -> 1kommando + n-Daten)
        /// </summary>
        /// <param name="RecData">Empfangene Zeichen</param>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">Endgerätadresse</param>
        /// <param name="Length">Byte-Länge der zu verarbeitenden Daten</param>
        /// <param name="Command">Kommando-Wort an der Endgeräteadresse (Subbau 0=Endgeräte, 1-9= nachgeschalterer Subbaus)</param>
        public void SendCommandSync(out byte[] RecData, string PhysicalAddress, ushort ModulAddress, byte Length, byte Command)
        {
            SendCommandSync(out RecData, PhysicalAddress, ModulAddress, Length, Command, null, DefaultTimeout);	
        }







        #endregion


        /// <summary>
        /// Array mit dem Zeilenparity für 4-Bit-Operationen bei Transponderdaten
        /// </summary>
        private static byte[] RowParity=new byte[] {0,1,1,0,1,0,0,1,1,0,0,1,0,1,1,0};

        /// <summary>
        /// Kennung für "kein Transponder" bei UnpackTransponder
        /// </summary>
        private static byte[] NoTransponder=new byte[]{0xff,0xff,0xff,0xff,0xff,0xff,0xff};

		/// <summary>
		/// Transponder-Panelreservierung im AvailList -> Reservationsdaten -1
		/// </summary>
		public static byte[] FFFF = new byte[]{0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff};

        #region UnpackTransponder (7 Byte -> 40Bit TID + Parity, 1 Bit Relais, 1 Bit RedLed

        /// <summary>
        /// Bytes-Array mit gepackten Transponderinformationen in eine Transponder-ID umwandeln
        /// </summary>
        /// <param name="PackedData">Das Byte-Array, welches aus einem Transponderhistory.Data[] stammt</param>
        /// <param name="StartIndex">Der Index an dem die Transponderinformationen beginnen</param>
        /// <returns > -1 bei keinem Transponder, >=0 -> Transponder-ID</returns>
        public static long UnpackTransponder(byte[] PackedData,int StartIndex)
        { //Entpackt die Rohdaten (7 Byte) eines Transponderstrings in eine Transpondernummer

            // The 7 bytes form a bit stream read MSB first. It holds 10 nibbles, each followed by
            // its row parity bit (50 bits). Then come a 4-bit column parity in byte 6 bits 5..2,
            // LedRed in bit 1 and Relais in bit 0. BitLength is the bit position inside the
            // current byte.
            int BitLength=0;//(0-7)
            int BitField; //nur 4Bit='0000' - '1111'
            byte BitParity; //Zeilenparity-Bit des Nibbles
            byte cs=0;
            

            int PackedIndex=StartIndex;
            long TransponderID=0L;

            // Auf OutOfRangeException prüfen
            if(PackedData.Length<7+StartIndex)
            {
                throw new System.ArgumentOutOfRangeException("PackedData too small");
            }


            byte[] Slot=null;
            ByteArray.Copy(PackedData,StartIndex,ref Slot,0,7);
            // All 0xFF means "no transponder" and returns -1 before any parity check.
            // PackTransponder(-1) writes this pattern.
            if (ByteArray.Compare(Slot,NoTransponder))
                return -1; //Kein Transponder - This is for empty Buffdata, e.g. available Lists

            do 
            {

                // A nibble starting beyond bit 4 spans two bytes. Example BitLength 5: the low 3
                // bits of this byte plus the top bit of the next.
                if (BitLength<4)
                {
                    BitField=(PackedData[PackedIndex]>>(4-BitLength))&0x0F;
                }else if(BitLength>4)
                {
                    BitField=((PackedData[PackedIndex]<<(BitLength-4))&0x0F)+(PackedData[PackedIndex+1]>>(12-BitLength));
                }else 
                {
                    BitField=PackedData[PackedIndex]&0x0F;
                }
                

                BitLength+=4;


                if(BitLength>7)
                {
                    BitLength-=8;
                    PackedIndex++;
                }
                // The parity bit follows the nibble directly, possibly in the next byte.
                if(BitLength < 7)
                    BitParity=(byte)((PackedData[PackedIndex]>>(7-BitLength))&0x01);
                else
                    BitParity=(byte)((PackedData[PackedIndex])&0x01);


                BitLength++;
                if(BitLength>7)
                {
                    BitLength-=8;
                    PackedIndex++;
                }
                //Prüfung Zeilenparity
                if (RowParity[BitField]!=BitParity)
                    throw new RwProtocolException(RwProtocolResult.RwProtocol_TrDataParity);

                TransponderID <<= 4;
                TransponderID+=BitField;
                // The XOR of all 10 nibbles must equal the column parity stored in byte 6.
                cs^= (byte) BitField;
            }
            while(PackedIndex<6+StartIndex);

            //Prüfung Spaltenparity
            if( ( (PackedData[6+StartIndex]>>2)&0x0F) != cs)
                    throw new RwProtocolException(RwProtocolResult.RwProtocol_TrDataParity);

		
            return TransponderID;


        }
        /// <summary>
        /// Bytes-Array mit gepackten Transponderinformationen in eine Transponder-ID umwandeln
        /// </summary>
        /// <param name="PackedData">Das Byte-Array, welches aus einem Transponderhistory.Data[] stammt</param>
        /// <param name="StartIndex">Der Index an dem die Transponderinformationen beginnen</param>
        /// <param name="LedRed">Bit-TransponderLed</param>
        /// <param name="Relais">Bit-Transponderrelais</param>
        /// <returns>-1 bei keinem Transponder, >=0 -> Transponder-ID</returns>
        public static long UnpackTransponder(byte[] PackedData,int StartIndex,out bool LedRed, out bool Relais)
        { // überladene Funktion mit Bool-Zugriff auf Relais und LedRed

            if(PackedData.Length<7+StartIndex)
            {
                throw new System.ArgumentOutOfRangeException("PackedData too small");
            }


            // The flag bits are read from byte 6 before decoding. They are returned even if the
            // decode then throws a parity error.
            Relais=(PackedData[6+StartIndex] & 0x01)==0x01;
            LedRed=(PackedData[6+StartIndex] & 0x02)==0x02;
            return UnpackTransponder(PackedData,StartIndex);
        }


        #endregion 


        #region PackTransponder (40Bit TID + 1 Bit Relais + 1 Bit RedLed -> 7 Byte (Softwaremodul packt TID))

        //Packt eine Transponder-Nummer in Transponder-Rohdaten


        /// <summary>
        /// Eine Tranponder-ID in Bytes-Array mit Transponderinformationen umwandeln
        /// </summary>
        /// <param name="TransponderID">Transponder-ID 40 Bit</param>
        /// <param name="LedRed">Bit-TransponderLed</param>
        /// <param name="Relais">Bit-Transponderrelais</param>
        /// <param name="TrData">Referenz auf TransponderdatenArray (noch in History enthalten)</param>
        /// <param name="TrDataStartIndex">Startindex für beginn der Transponder-Daten</param>
        public static void PackTransponder(long TransponderID,bool LedRed,bool Relais,byte[] TrData,int TrDataStartIndex)
        {

            byte ca;
            byte cs=0;

            if(TrData==null)
            {
                throw new System.ArgumentNullException("TrData must not be null");
            }
            if(TrData.Length<7+TrDataStartIndex)
            {
                throw new System.ArgumentOutOfRangeException("TrData is too small");
            }
            // -1 is the "no transponder" marker and is written as seven 0xFF bytes with no parity.
            if(TransponderID==-1)
            {
                for(int i=TrDataStartIndex;i<7+TrDataStartIndex;i++)
                {
                    TrData[i]=0xff;
                }
                return;
                
            }
            if(TransponderID<0)
            {
                throw new System.ArgumentOutOfRangeException("TransponderID must not be negative");
            }
            // 40 bits is the limit, since 10 nibbles are packed.
            if(TransponderID>0xFFFFFFFFFF)
            {
                throw new System.ArgumentOutOfRangeException("TransponderID must not be greter than 0xFFFFFFFFFF");
            }


            // Nibbles are taken from the least significant end and written backwards into the bit
            // stream. The first write to each byte uses '=', so older contents never leak in, and
            // the later '+=' act as OR because the bit fields never overlap. Example: ID 1 with
            // both flags packs to 00 00 00 00 00 00 C7.
            ca=(byte)( TransponderID&0xf);
            TransponderID>>=4;
            TrData[5+TrDataStartIndex]=(byte)(ca>>1);
            TrData[6+TrDataStartIndex]=(byte)((ca<<7) + (RowParity[ca]<<6));
            cs^=ca;
            
            ca=(byte)( TransponderID&0xf);
            TransponderID>>=4;
            TrData[5+TrDataStartIndex]+=(byte)((ca<<4) + (RowParity[ca]<<3));
            cs^=ca;
           
            ca=(byte)( TransponderID&0xf);
            TransponderID>>=4;
            TrData[4+TrDataStartIndex]=(byte)((ca<<1) + (RowParity[ca]));
            cs^=ca;
            
            ca=(byte)( TransponderID&0xf);
            TransponderID>>=4;
            TrData[4+TrDataStartIndex]+=(byte)((ca<<6) + (RowParity[ca]<<5));
            TrData[3+TrDataStartIndex]=(byte)(ca>>2);
            cs^=ca;
            
            ca=(byte)( TransponderID&0xf);
            TransponderID>>=4;
            TrData[3+TrDataStartIndex]+=(byte)((ca<<3) + (RowParity[ca]<<2));
            cs^=ca;

            ca=(byte)( TransponderID&0xf);
            TransponderID>>=4;
            TrData[3+TrDataStartIndex]+=(byte)((RowParity[ca]<<7));
            TrData[2+TrDataStartIndex]=ca;
            cs^=ca;

            ca=(byte)( TransponderID&0xf);
            TransponderID>>=4;
            TrData[2+TrDataStartIndex]+=(byte)((ca<<5) + (RowParity[ca]<<4));
            TrData[1+TrDataStartIndex]=(byte)(ca>>3);
            cs^=ca;

            ca=(byte)( TransponderID&0xf);
            TransponderID>>=4;
            TrData[1+TrDataStartIndex]+=(byte)((ca<<2) + (RowParity[ca]<<1));
            cs^=ca;

            ca=(byte)( TransponderID&0xf);
            TransponderID>>=4;
            TrData[1+TrDataStartIndex]+=(byte)((ca<<7) + (RowParity[ca]<<6));
            TrData[TrDataStartIndex]=(byte)(ca>>1);
            cs^=ca;

            ca=(byte)( TransponderID&0xf);
            TrData[TrDataStartIndex]+=(byte)((ca<<4) + (RowParity[ca]<<3));
            cs^=ca;

            
            // Column parity in bits 5..2, then LedRed as bit 1 and Relais as bit 0.
            TrData[6+TrDataStartIndex]+=(byte)(cs<<2);
            if (LedRed)
            {
                TrData[6+TrDataStartIndex]+=0x02;
            }
            if (Relais)
            {
                TrData[6+TrDataStartIndex]+=0x01;
            }
            
            

        }
        /// <summary>
        /// Eine Tranponder-ID in Bytes-Array mit Transponderinformationen umwandeln
        /// (einfach überladbare Funktion ohne intelligents (LedRed und Relais immer gesetzt) 
        /// </summary>
        /// <param name="TransponderID">Transponder-ID 40 Bit</param>
        /// <param name="TrData">Referenz auf TransponderdatenArray (noch in History enthalten)</param>
        /// <param name="TrDataStartIndex">Startindex für beginn der Transponder-Daten</param>
        public static void PackTransponder(long TransponderID,byte[] TrData, int TrDataStartIndex)
        {
            // This overload always sets both LedRed and Relais.
            PackTransponder(TransponderID,true,true,TrData,TrDataStartIndex);
        }

        #endregion



        #region PackDateTime (RTC+SW-> 32Bit-Daten)


        /// <summary>
        /// System-DateTime in 4Byte-Uhrzeit am DataStartIndex eintragen
        /// </summary>
        /// <param name="TimeStamp">Datum+Uhrzeit</param>
        /// <param name="Data">Daten</param>
        /// <param name="DataStartIndex">Zeiger-Startindex</param>
        public static void PackDateTime(DateTime TimeStamp, byte[] Data, int DataStartIndex)
        {
            if(Data==null)
            {
                throw new ArgumentNullException("Data must not be null");
            }
            if(Data.Length<4+DataStartIndex)
            {
                throw new System.ArgumentOutOfRangeException("Data is too small");
            }
            // The year is stored as Year-2000 in 6 bits, so only 2000..2063 fit.
            if(TimeStamp.Year<2000 || TimeStamp.Year >2063)
            {
                throw new System.ArgumentOutOfRangeException("TimeStamp must be between 1.1.2000 and 31.12.2063");
            }

            // Packed as 32 bits from the LSB: seconds 6 bits, minutes 6, hour 5, day 5, month 4,
            // year-2000 6. Milliseconds are dropped. Byte truncation keeps only the bits that
            // belong in each byte. Example: 2010-03-15 12:34:56 packs to B8 C8 DE 28.
            Data[DataStartIndex]=(byte)(TimeStamp.Second&0x3f);
            Data[DataStartIndex]+=(byte)(TimeStamp.Minute<<6);

            Data[1+DataStartIndex]=(byte)((TimeStamp.Minute&0x3f)>>2);
            Data[1+DataStartIndex]+=(byte)(TimeStamp.Hour<<4);

            Data[2+DataStartIndex]=(byte)((TimeStamp.Hour&0x1f)>>4);
            Data[2+DataStartIndex]+=(byte)((TimeStamp.Day&0x1f)<<1);
            Data[2+DataStartIndex]+=(byte)(TimeStamp.Month<<6);

            Data[3+DataStartIndex]=(byte)((TimeStamp.Month&0x0f)>>2);
            Data[3+DataStartIndex]+=(byte)((TimeStamp.Year-2000)<<2);
        }
        /// <summary>
        /// 4Bytes an DataStartIndex in Uhrzeit umwandeln
        /// </summary>
        /// <param name="Data">Daten</param>
        /// <param name="DataStartIndex">Zeiger-Startindex</param>
        /// <returns>Uhrzeit-Struktur am Zeiger-Startindex</returns>
        public static DateTime UnPackDateTime(byte[] Data, int DataStartIndex)
        {
            if(Data==null)
            {
                throw new ArgumentNullException("Data must not be null");
            }
            if(Data.Length<4+DataStartIndex)
            {
                throw new System.ArgumentOutOfRangeException("Data is too small");
            }
            // These are the same bit fields as PackDateTime. Example: B8 C8 DE 28 gives 56 s, 34
            // min, 12 h, day 15, month 3, year 10.
            int Sec=Data[DataStartIndex]&0x3f;
            int Min=((Data[DataStartIndex]>>6)    + (Data[1+DataStartIndex]<<2))&0x3f;
            int Hour=((Data[1+DataStartIndex]>>4) + (Data[2+DataStartIndex]<<4))& 0x1f;

            int Day=(Data[2+DataStartIndex]>>1)&0x1f;
            int Month=((Data[2+DataStartIndex]>>6) + (Data[3+DataStartIndex]<<2))&0x0f;
            int Year=(Data[3+DataStartIndex]>>2)&0x3f;
            
            // AntiCorruptingTime
            if( Sec > 59)
                Sec = 59;
            // Out-of-range fields are clamped so that corrupted bytes still produce a date. Day is
            // only held to 1..31, so a day past the month's length still makes the DateTime
            // constructor throw.
            if( Min > 59)
                Min = 59;
            if( Hour > 23)
                Hour = 23;
            if( Day > 31)
                Day = 31;
            if( Day == 0)
                Day = 1;
            if( Month > 12)
                Month = 12;
            if( Month == 0)
                Month = 1;

            return new System.DateTime(Year+2000,Month,Day,Hour,Min,Sec);
        }
        #endregion



        #region RuntimeToArray (R/C-Runtime -> Array) und ArrayToRuntime (Array-> RunTime)

        /// <summary>
        /// Den runtime-Wert als 5-Bytes in ein Array schreiben
        /// </summary>
        /// <param name="RC">Wert,der als 5-Bytes ins Array geschrieben werden soll</param>
        /// <param name="Data">Byte-Array</param>
        /// <param name="DataStartIndex">Index startwert im Array</param>
        public static void RuntimeToArray(long RC, byte[] Data, int DataStartIndex)
        {
            if(RC>0xFFFFFFFFFF)
            {
                throw new System.ArgumentOutOfRangeException("RC must not be greater than 0xFFFFFFFFFF");
            }
            if(Data==null)
            {
                throw new System.ArgumentNullException("Data must not be null");
            }
            if(Data.Length<5+DataStartIndex)
            {
                throw new System.ArgumentOutOfRangeException("Data is too small");
            }
            // Little-endian, least significant byte first. Example: 0x0102030405 is written as 05
            // 04 03 02 01.
            for(int i=0;i<5;i++)
            {
                Data[i+DataStartIndex]=(byte)(RC & 0xFF);
                RC>>=8;
            }

        }

        /// <summary>
        /// ein 5-byte-Array in den enthaltenen Laufzeitwert wandeln
        /// </summary>
        /// <param name="Data">Byte-Array, das in RunTime gewandelt werden soll</param>
        /// <param name="DataStartIndex">Index startwert im Array</param>
        /// <returns>enthaltener Laufzeitwert (40 Bit)</returns>
        public static long ArrayToRuntime(byte[] Data, int DataStartIndex)
        {
            long Retval=0;
            if(Data==null)
            {
                throw new System.ArgumentNullException("Data must not be null");
            }
            if(Data.Length<5+DataStartIndex)
            {
                throw new System.ArgumentOutOfRangeException("Data is too small");
            }
            // FD, FE or FF followed by four 0xFF bytes read as 0 instead of a large value.
            if( Data[4+DataStartIndex]==0xFF && 
                Data[3+DataStartIndex]==0xFF && 
                Data[2+DataStartIndex]==0xFF && 
                Data[1+DataStartIndex]==0xFF && 
                Data[0+DataStartIndex]>=0xFD) // 0xFF, 0xFF,...(5 Byte) -> 0
            {
                return 0;
            }

            // Rebuilds the little-endian value from the top byte down, the opposite of
            // RuntimeToArray. Example: 05 04 03 02 01 gives 0x0102030405.
            for(int i=4;i>0;i--)
            {
                Retval+=Data[i+DataStartIndex];
                Retval<<=8;
            }
            Retval+=Data[DataStartIndex];

            return Retval;
        }

        #endregion
    }


    /// <summary>
    /// Basis-Klasse für Geräteklassen -> Kommunikation mit den Endgeräte-MikroControllern
    /// </summary>
    public class RwProtocolDevice : RwProtocol
    {
        /// <summary>
        /// ModulAddress des angesteuerten Moduls (wird bei jedem SendCommandSync ausgegeben)
        /// </summary>
        protected ushort ActualModulAddress;
		

        /// <summary>
        /// Physikalische Adresse des Endgeräte (wird bei jedem SendCommandSync ausgegeben)
        /// </summary>
        protected string ActualPhysicalAddress="";


        /// <summary>
        /// Konstruktor
        /// </summary>
        public RwProtocolDevice()
        {


        }
        /// <summary>
        /// Konstruktor mit FenviTor
        /// </summary>
        /// <param name="fenviTor">FenviTor-Instanz</param>
        public RwProtocolDevice(FenviTor fenviTor):base(fenviTor)
        {

        }


        /// <summary>
        /// ModulAdresse des angesteuerten Moduls (wird bei jedem SendCommandSync-Aufruf aktualisiert)
        /// </summary>
        public ushort ModulAddress
        {
            get { return ActualModulAddress; }
            set { ActualModulAddress=value; }
        }

        /// <summary>
        /// Physikalische Adresse des Endgeräte (wird bei jedem SendCommandSync-Aufruf aktualisiert)
        /// </summary>
        public string PhysicalAddress
        {
            get { return ActualPhysicalAddress; }
            set { ActualPhysicalAddress=value; }
        }

        #region SyncGetVersion
	
        /// <summary>
        /// Endgeräte Version und Typ auslesen
        /// </summary>
		/// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">Modul-Adresse</param>
        /// <param name="ModulType">ModulTyp OUT</param>
        /// <param name="ModulVersion">ModulVersion OUT</param>
        public virtual void SyncGetVersion(string PhysicalAddress, ushort ModulAddress, out byte ModulType, out byte ModulVersion) 
		{
			byte[] RecData;
		
			try
			{
				// Length 7 with command 0 and no data: a 6-byte frame and a 3-byte response. Byte
				// 0 is the module type, byte 1 the version and byte 2 the checksum.
				SendCommandSync(out RecData, PhysicalAddress, ModulAddress, 0x07, 0);
			}catch(RwProtocolException ex)
			{
				throw ex;
			}

            ModulType=RecData[0];
            ModulVersion=RecData[1];
            // The current addresses are updated only after the call succeeded. A thrown exception
            // leaves them unchanged.
            ActualModulAddress=ModulAddress;
            ActualPhysicalAddress=PhysicalAddress;

		}
		


        /// <summary>
        /// Endgeräte Version und Typ auslesen
        /// </summary>
        /// <param name="ModulType">ModulTyp</param>
        /// <param name="ModulVersion">ModulVersion</param>
        public  void SyncGetVersion(out byte ModulType,out byte ModulVersion)
		{
			SyncGetVersion(ActualPhysicalAddress, ActualModulAddress, out ModulType,out ModulVersion);
		}
		
		#endregion



        #region SyncModulReset

        /// <summary>
        /// Modulresetbefehl absetzen
        /// </summary>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">aktuelle Modul-Adresse</param>
        public virtual void SyncResetModul(string PhysicalAddress, ushort ModulAddress)
        {
			byte[] RecData;
 
            try
            {
                // Length 5 with a 6-byte frame leaves a 1-byte response, which is just the
                // checksum.
                SendCommandSync(out RecData, PhysicalAddress, ModulAddress, 0x05, 0x03);
		
            }catch(RwProtocolException ex)
            {
                throw ex;
            }

            //Modul + PhysicalAddress ändern


            ActualModulAddress=ModulAddress;
            ActualPhysicalAddress=PhysicalAddress;
        }

        /// <summary>
        /// Modulresetbefehl absetzen an aktuelle Modul-Adresse
        /// </summary>
        public void SyncResetModul()
        {
            SyncResetModul(ActualPhysicalAddress,ActualModulAddress);

        }

        #endregion


		#region SyncGetModulAddress (AL)


        /// <summary>
        /// Endgeräteadresse auslesen
        /// </summary>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="ModulAddress">Modul-Adresse OUT</param>
        public virtual void SyncGetModulAddress(string PhysicalAddress, out ushort ModulAddress)
		{
			byte[] rBuff;

			
			try
			{
				// This is sent to module address 0. Length 7 leaves a 3-byte response: the address
				// word followed by the checksum.
				SendCommandSync(out rBuff, PhysicalAddress, 0, 0x07, 0x7a);
			}catch(RwProtocolException ex)
			{
				throw ex;
			}	

			ModulAddress=ByteArray.GetWord(rBuff, 0);
            ActualModulAddress=ModulAddress;
			ActualPhysicalAddress=PhysicalAddress;
		}


        /// <summary>
        /// Endgeräteadresse an aktuellen Zieladresse auslesen
        /// </summary>
        /// <param name="ModulAddress">Modul-Adresse OUT</param>
        public  void SyncGetModulAddress(out ushort ModulAddress)
		{
			SyncGetModulAddress(ActualPhysicalAddress,out ModulAddress);
		}
		#endregion



        #region SyncProgramModulAddress (AL)

        /// <summary>
        /// Endgeräteadresse programmieren (wichtig: Adresse muss auf dem Typschild ablesbar sein!)
        /// </summary>
        /// <param name="PhysicalAddress">Physikalische Anwendung (Schnittstelle)</param>
        /// <param name="NewModulAddress">NeueModul-Adresse</param>
        public virtual void SyncProgramModulAddress(string PhysicalAddress, ushort NewModulAddress)
		{
			byte[] Message=new byte[4];			
			byte[] rBuff;// Die Adresse muß lesbar im Klartext auf dem Typenschild stehen
			//                         MSB,LSB,NOT(MSB),NOT(LSB)
			if(NewModulAddress==0)
			{
				// Address 0 is refused. The address commands here are themselves sent to module
				// address 0.
				throw new System.ArgumentOutOfRangeException("NewModulAddress must not be 0!");
			}
			Message[0]=(byte)(NewModulAddress>>8);			
			Message[1]=(byte)(NewModulAddress&0xff);			
			// The check bytes are 256 minus each byte, masked to 8 bits. Example: MSB 0x12 gives
			// 0xEE, and 0x00 stays 0x00.
			Message[2]=(byte)((256-Message[0])&0xff);			
			Message[3]=(byte)((256-Message[1])&0xff);			
			
			
			try
			{
				// With 4 data bytes the frame is 10 bytes. Length 9 means 11 bytes in all, so the
				// response is just the checksum.
				SendCommandSync(out rBuff, PhysicalAddress, 0, 0x09, 0xa8, Message);
			}catch(RwProtocolException ex)
			{
				throw ex;
			}
	
			
			ActualModulAddress=NewModulAddress;
			ActualPhysicalAddress=PhysicalAddress;
		
		}
        /// <summary>
        /// Endgeräteadresse an der aktuellen Schnittstelle programmieren (wichtig: Adresse muss auf dem Typschild ablesbar sein!)
        /// </summary>
        /// <param name="NewModulAddress">Neue ModulAdresse</param>
        public  void SyncProgramModulAddress(ushort NewModulAddress)
		{
			SyncProgramModulAddress(ActualPhysicalAddress,NewModulAddress);
		}
        #endregion

    }
}
