using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace IxleRia.Communicate {
    /// <summary>
    /// FenviTorSer derived by abstract class FenviTor implements the communication over serial ports.
    /// This communication layer was mainly developed for the communication with different micro-controllers.
    /// </summary>
    public class FenviTorSer:FenviTor {
        /// <summary>
        /// Set either by a successful Register or by the first constructor call, so the About form
        /// appears at most once per process, and never if Register succeeded first.
        /// </summary>
        static bool registered;
        protected SerialPort Port;
        protected byte byteDelay;

        /// <summary>
        /// Sets the static flag only when code equals RwCrypt.Crypt of LicenseName with the fixed
        /// key. A wrong code changes nothing and raises nothing. It only has an effect before the
        /// first instance is constructed.
        /// </summary>
        public static void Register(string LicenseName,ulong code) {
            if(!registered) {
                if(code==RwCrypt.Crypt(LicenseName,3095230198055768716ul)) {
                    registered=true;
                }
            }
        }

        /// <summary>
        /// The standard constructor. 
        /// <remarks>The OnRecData and Sending event should be used to communicate with the Owner (see FenviTor base class)</remarks>
        /// </summary>
        public FenviTorSer() {
            // The flag is set before Show, so later instances never show the About form again.
            if(!registered) {
                registered=true;
                About a=new About();
                a.Show();
            }
            Port=null;
        }

        /// <summary>
        /// This constructor allows an easier assignment of the standard .Net Framework SerialPort class
        /// </summary>
        /// <param name="NewPort">An instance of the SerialPort class</param>
        public FenviTorSer(SerialPort NewPort) {
            if(!registered) {
                registered=true;
                About a=new About();
                a.Show();
            }
            Port=NewPort;
            if(Port!=null) {
                // ReadTimeout 0 and a threshold of 1 make DataReceived fire as bytes arrive. Reads
                // only ask for BytesToRead, so they do not wait for more data.
                Port.ReadTimeout=0;
                Port.ReceivedBytesThreshold=1;
                Port.DataReceived+=new SerialDataReceivedEventHandler(Port_DataReceived);
            }
        }

        public byte ByteDelay {
            get {
                return this.byteDelay;
            }
            set {
                this.byteDelay=value;
            }
        }

        /// <summary>
		/// The .Net Framework serial communication class of intrest
		/// </summary>
        public SerialPort SerialPort {
            get {
                return Port;
            }
            set {
                // The handler is removed from the old port first, so a replaced port no longer
                // feeds this instance's receive buffer.
                if(Port!=null) Port.DataReceived-=new SerialDataReceivedEventHandler(Port_DataReceived);
                Port=value;
                if(Port!=null) {
                    Port.ReadTimeout=0;
                    Port.ReceivedBytesThreshold=1;
                    Port.DataReceived+=new SerialDataReceivedEventHandler(Port_DataReceived);
                }
            }
        }

        public override void Reconnect() {
            throw new NotSupportedException("This FenviTor class does not support reconnection.");
        }

        /// <summary>
        /// Example of implementation the abstract Send function of the 'FenviTor' Class.
        /// Sincerly recommended and easiest way to communicate with the owner.
        /// </summary>
        /// <param name="Data">Byte buffer with the data</param>		
        protected override void Send(byte[] Data,string Address) {
            if(Port==null) throw new Exception("Port not assigned");
            if(!Port.IsOpen) throw new Exception("Port not opend");
			
            try { 
                this.Source="FenviTorSer";
                // Discarding both buffers drops stale input, so the following receive only sees
                // the reply to this request.
                Port.DiscardInBuffer();
                Port.DiscardOutBuffer();
                Port.ReadTimeout=0;
                Port.ReceivedBytesThreshold=1;
                if(byteDelay==0) {
                    Port.Write(Data,0,Data.Length);
                }
                else {
                    // With ByteDelay set, each byte is written alone and followed by a wait of
                    // ByteDelay milliseconds. The event is reset first, so WaitOne normally runs
                    // to its timeout. For example, 10 bytes at ByteDelay 5 take at least 50 ms.
                    // Since ByteDelay is a byte, the gap is 1 to 255 ms.
                    for(int x=0;x<Data.Length;x++) {
                        Port.Write(Data,x,1);
                        WaitForSingleByte.Reset();
                        WaitForSingleByte.WaitOne(this.ByteDelay,true);
                    }
                }
            }
            // Not allowed to emit events in this function
            // Thus throw exception
			catch (Exception e) {
				throw e;
			}
        }

        /// <summary>
        /// The abstract class requires such a function but in this particular communication
        /// protocol a reception abort is not implemented
        /// </summary>
        protected override void AbortSend() {
        }

        /// <summary>
        /// The send function for a serial communicaion. The function sends the data in 
        /// a multi-thread save synchron form.
        /// </summary>
        /// <param name="Data">Data to be sent</param>
        protected override void SendSync(byte[] Data,string Address) {
            if(Port==null) throw new Exception("Port not assigned");
            if(!Port.IsOpen) throw new Exception("Port not opend");
            try {
                int BytesToRead;

                // Null Data means receive only, as ContinueReceiveSync uses it. Nothing is written
                // and nothing is discarded.
                if(Data!=null) {
                    this.Source="FenviTorSer";
                    Port.DiscardInBuffer();
                    Port.DiscardOutBuffer();
                    Port.ReadTimeout=0;
                    Port.ReceivedBytesThreshold=1;
                    if(byteDelay==0) {
                        Port.Write(Data,0,Data.Length);
                    }
                    else {
                        for(int x=0;x<Data.Length;x++) {
                            Port.Write(Data,x,1);
                            WaitForSingleByte.Reset();
                            WaitForSingleByte.WaitOne(this.ByteDelay,true);
                        }
                    }
                }
                // Polls here because Port_DataReceived ignores data while SyncCall is set. The
                // loop ends when RecDataReady reports completion or when Owner becomes null.
                // RecDataReady nulls Owner for sync calls, including timeouts raised by
                // Timeout_Tick.
                do {
                    if((BytesToRead=Port.BytesToRead)>0) {
                        BytesToRead=Port.Read(RecBuffer,BufferedBytes,BytesToRead);
                        BufferedBytes+=BytesToRead;
                        if(RecDataReady()) break;
                    }
                    else {
                        // DoEvents lets the Windows Forms timeout timer tick on this thread.
                        // Without it, the loop could end only through received data.
                        Application.DoEvents();
                        Thread.Sleep(5);
                    }
                } while(this.Owner!=null);
            }
            // Exceptions are also allowed here, simply let the function call do it!
			catch (Exception e) {
				throw e;
			}
			
        }
        /// <summary>
        /// Function registed as a event of the serial port
        /// </summary>
        /// <param name="sender">Standard parameter</param>
        /// <param name="e">Standard parameter</param>
        private void Port_DataReceived(object sender,System.IO.Ports.SerialDataReceivedEventArgs e) {
            // Sync calls read in SendSync's own loop, so this handler stays out and there is only
            // one reader of RecBuffer.
            if(!this.SyncCall) {
                try {
                    int BytesToRead;
                
                    while((BytesToRead=Port.BytesToRead)>0) {
                        try {
                            BytesToRead=Port.Read(RecBuffer,BufferedBytes,BytesToRead);
                            BufferedBytes+=BytesToRead;
                        }
                        catch(System.TimeoutException te) {
                            // Read errors are reported through RecData with the exception
                            // attached, and the loop goes on with the remaining bytes.
                            OnRecData(new EventArgsRecData(Owner,Source,PhysicalAddress,te));
                        }
                        catch(Exception ex) {
                            OnRecData(new EventArgsRecData(Owner,Source,PhysicalAddress,ex));
                        }
                        // In async mode the first satisfied end condition raises RecData and
                        // resets BufferedBytes to 0. Bytes read after that start a fresh buffer.
                        RecDataReady();
                    }
                }
                catch(Exception eout) {
                    OnRecData(new EventArgsRecData(Owner,Source,PhysicalAddress,eout));
                }
            }
        }
    }
}
