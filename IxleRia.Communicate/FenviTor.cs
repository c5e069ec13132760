using System;
using System.Windows.Forms;

namespace IxleRia.Communicate
{
	#region FenviTor
    /// <summary>
    /// provides a common interface for every kind of connection (TCP/IP-Ethernet; USB; Bluetooth; Serial Port) to perform synchronous (CallRunning = false) and asynchronous (CallRunning = true) transfers of bytes (data).
    /// features:
    /// o  end triggering mechanism for both invocation and reception bytes
    /// o  timeout support
    /// </summary>
    public abstract class FenviTor
    {
		/// <summary>
		/// Hex strings for the string end-trigger overloads. They are converted with
		/// HexString.ToByteArray. "0D0A" matches a CR followed by LF.
		/// </summary>
		public const string TriggerCrLf = "0D0A";
		public const string TriggerCr = "0D";
		public const string TriggerLf = "0A";
		
		/// <summary>
		/// syncCallRunning is cleared in SendDataSync's finally. asyncCallRunning is cleared by
		/// RecDataReady when the async call completes, or by SendData's catch when starting fails.
		/// </summary>
		protected bool syncCallRunning = false;
		protected bool asyncCallRunning = false;
		
        /// <summary>
        /// A Windows Forms timer ticks on the thread that created it and only while that thread
        /// pumps messages. Timeout handling therefore depends on the message loop, or on DoEvents
        /// during sync waits.
        /// </summary>
        protected System.Windows.Forms.Timer TimeoutTimer;
        /// <summary>
        /// Used only as a delay: it is reset and then waited on with a timeout, which gives the
        /// pause between single bytes.
        /// </summary>
        protected System.Threading.ManualResetEvent WaitForSingleByte = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Serialises RecData handler invocations that are marshalled from worker threads onto
        /// Parent's thread.
        /// </summary>
        protected System.Threading.Mutex SleepMutex = new System.Threading.Mutex();

        protected byte[] EndBytes;
        protected int ExpectedRecBytes;
        /// <summary>
        /// Fill level of RecBuffer. Matching, completion checks and GetBufferedBytes look only at
        /// the first BufferedBytes bytes.
        /// </summary>
        protected int BufferedBytes;
        protected byte[] RecBuffer;
        protected byte[] SendBuffer;
        protected string PhysicalAddress;
        protected object Owner;
        protected string Source;
        /// <summary>
        /// True for SendDataSync and ContinueReceiveSync. It decides whether RecDataReady raises
        /// RecData or only ends the waiting loop.
        /// </summary>
        protected bool SyncCall;
        protected bool TimeoutOccured;
        
        /// <summary>
        /// Must be set before a RecData handler can run, because OnRecData throws otherwise.
        /// Handlers are invoked on this control's thread.
        /// </summary>
        public Control Parent;

	    public delegate void RecDataDelegate(object sender, EventArgsRecData e);
	    private event RecDataDelegate recDataEvent;
	    public event RecDataDelegate RecData
	    {
	        add
	        {
	            // Subscription changes are locked on the instance, because received data may raise
	            // the event from a port thread.
	            lock (this)
	            {
	                recDataEvent += value;
	            }
	        }
	        remove
	        {
	            lock (this)
	            {
	                recDataEvent -= value;
	            }
	        }
	    }

        public FenviTor()
        {
            ExpectedRecBytes = 0;
            BufferedBytes = 0;
            // Fixed 1024-byte receive buffer, shared by all calls on this instance.
            RecBuffer = new byte[1024];

            TimeoutTimer = new Timer();
            TimeoutTimer.Tick += new EventHandler(Timeout_Tick);
        }

        /// <summary>
        /// restablishes the currently configured connection (in the case that the connection was lost)
        /// </summary>
        abstract public void Reconnect();

        /// <summary>
        /// sends data over the currently configured connection to the PhysicalAddress.
        /// wii be asynchronous and return immediatelly.
        /// RecData()-Event will be raised on reception
        /// </summary>
        protected abstract void Send(byte[] Data, string Address);

        /// <summary>
        /// to be implemented by dereived class
        /// </summary>
        protected abstract void AbortSend();

        /// <summary>
        /// sends data over the currently configured connection to the PhysicalAddress
        /// will be synchronous and only return on "received data" or "timeout"
        /// </summary>
        protected abstract void SendSync(byte[] Data, string Address);

        /// <summary>
        /// true: communication-channel is busy with a call issued by SendDataSync()
        /// </summary>
        public bool SyncCallRunning
        {
        	get { return syncCallRunning; }
        }

        /// <summary>
        /// sends the data to the specified address (specifies the port in the case of TCP/IP-connection)
        /// an expected byte count and an EndTrigger can cause the call to return before a timeout occured
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, byte[] Data, string Address, int msTimeoutValue, int ExpectedByteCount, byte[] EndTrigger)
        {
			// Both flags are checked before anything is changed, so a rejected call leaves the
			// running transfer's state untouched.
			if (syncCallRunning) throw new FenviTorSyncCallRunningException("Sync Call is already running");
			if (asyncCallRunning) throw new FenviTorAsyncCallRunningException("Async Call is already running");
			
			try
			{
				syncCallRunning = true;

	            // The trigger is cloned, so changes the caller makes to its array after the call
	            // do not affect matching.
	            if (EndTrigger == null) EndBytes = null;
	            else EndBytes = (byte[])EndTrigger.Clone();

	            BufferedBytes = 0;

	            // Data.Clone throws on null Data before anything is sent. Because this is inside
	            // the try, the finally still clears syncCallRunning.
	            SendBuffer = (byte[])Data.Clone();

	            PhysicalAddress = Address;

	            SyncCall = true;
	            Owner = NewOwner;

	            ExpectedRecBytes = ExpectedByteCount;

	            TimeoutOccured = false;

	            // With a timeout of 0 or less the timer stays off. The call then returns only when
	            // received data meets the end condition.
	            if (msTimeoutValue > 0)
	            {
	                TimeoutTimer.Interval = msTimeoutValue;
	                TimeoutTimer.Enabled = true;
	            }

	            SendSync(Data, Address);

	            // The timer is stopped as soon as the wait ends, so it does not tick into the next
	            // call.
	            TimeoutTimer.Enabled = false;

	            // Copies exactly the bytes received. The state is then reset so later bytes are
	            // not mixed into this result.
	            RecData = GetBufferedBytes();

	            ExpectedRecBytes = 0;
	            EndBytes = null;
	            BufferedBytes = 0;
			}
            finally
            {
            	syncCallRunning = false;
            }
            // Returns true when the timeout ended the call and false when the data condition did.
            // RecData holds whatever arrived in either case.
            return TimeoutOccured;
        }

        /// <summary>
        /// sends the data to the specified address
        /// an expected byte count and an EndTrigger can cause the call to return before a timeout occured
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, byte[] Data, string Address, int msTimeoutValue, int ExpectedByteCount, string HexStringEndTrigger)
        {
            return SendDataSync(NewOwner, out RecData, Data, Address, msTimeoutValue, ExpectedByteCount, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// sends the data to the specified address
        /// an expected byte count can cause the call to return before a timeout occured
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, byte[] Data, string Address, int msTimeoutValue, int ExpectedByteCount)
        {
            return SendDataSync(NewOwner, out RecData, Data, Address, msTimeoutValue, ExpectedByteCount, (byte[])null);
        }

        /// <summary>
        /// sends the data to the specified address
        /// EndTrigger can cause the call to return before a timeout occured
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, byte[] Data,  string Address, int msTimeoutValue, byte[] EndTrigger)
        {
            return SendDataSync(NewOwner, out RecData, Data, Address, msTimeoutValue, 0, EndTrigger);
        }

        /// <summary>
        /// sends the data to the specified address
        /// EndTrigger can cause the call to return before a timeout occured
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, byte[] Data, string Address, int msTimeoutValue, string HexStringEndTrigger)
        {
            return SendDataSync(NewOwner, out RecData, Data, Address, msTimeoutValue, 0, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// sends the data to the specified address
        /// a timeout can cause the call to return (timeout is measured from first byte send)
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, byte[] Data, string Address, int msTimeoutValue)
        {
            return SendDataSync(NewOwner, out RecData, Data, Address, msTimeoutValue, 0, (byte[])null);
        }

        /// <summary>
        /// sends the data to the specified address
        /// a timeout is used because there is not other event that could cause the call to return
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, byte[] Data, string Address)
        {
            // With no timeout, count or trigger, RecDataReady accepts the first chunk read as the
            // complete reply.
            return SendDataSync(NewOwner, out RecData, Data, Address, 0, 0, (byte[])null);
        }





        /// <summary>
        /// sends the data to the specified address (specifies the port in the case of TCP/IP-connection)
        /// an expected byte count and an EndTrigger can cause the call to return before a timeout occured
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, string HexDataStr, string Address, int msTimeoutValue, int ExpectedByteCount, byte[] EndTrigger)
        {
            return SendDataSync(NewOwner, out RecData, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, ExpectedByteCount, EndTrigger);
        }

        /// <summary>
        /// sends the data to the specified address
        /// an expected byte count and an EndTrigger can cause the call to return before a timeout occured
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, string HexDataStr, string Address, int msTimeoutValue, int ExpectedByteCount, string HexStringEndTrigger)
        {
            return SendDataSync(NewOwner, out RecData, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, ExpectedByteCount, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// sends the data to the specified address
        /// an expected byte count can cause the call to return before a timeout occured
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, string HexDataStr, string Address, int msTimeoutValue, int ExpectedByteCount)
        {
            return SendDataSync(NewOwner, out RecData, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, ExpectedByteCount, (byte[])null);
        }

        /// <summary>
        /// sends the data to the specified address
        /// EndTrigger can cause the call to return before a timeout occured
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, string HexDataStr, string Address, int msTimeoutValue, byte[] EndTrigger)
        {
            return SendDataSync(NewOwner, out RecData, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, 0, EndTrigger);
        }

        /// <summary>
        /// sends the data to the specified address
        /// EndTrigger can cause the call to return before a timeout occured
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, string HexDataStr, string Address, int msTimeoutValue, string HexStringEndTrigger)
        {
            return SendDataSync(NewOwner, out RecData, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, 0, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// sends the data to the specified address
        /// a timeout can cause the call to return (timeout is measured from first byte send)
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, string HexDataStr, string Address, int msTimeoutValue)
        {
            return SendDataSync(NewOwner, out RecData, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, 0, (byte[])null);
        }

        /// <summary>
        /// sends the data to the specified address
        /// a timeout is used because there is not other event that could cause the call to return
        /// the returning event will return all bytes received (including the EndTrigger in the case of EndTrigger beeing hit) or those reveived until timeout
        /// if SyncCallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public bool SendDataSync(object NewOwner, out byte[] RecData, string HexDataStr, string Address)
        {
            return SendDataSync(NewOwner, out RecData, HexString.ToByteArray(HexDataStr), Address, 0, 0, (byte[])null);
        }






        /// <summary>
        /// true: communication-channel is busy with a call issued by SendDatASync()
        /// </summary>
        public bool AsyncCallRunning
        {
        	get { return asyncCallRunning; }
        }

        /// <summary>
        /// sends the data to the specified address (specifies the port in the case of TCP/IP-connection)
        /// an expected byte count and an EndTrigger can cause the call to return before a timeout occured
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, byte[] Data, string Address, int msTimeoutValue, int ExpectedByteCount, byte[] EndTrigger)
        {
			// Same checks as SendDataSync, in the opposite order.
			if (asyncCallRunning) throw new FenviTorAsyncCallRunningException("Async Call is already running");
			if (syncCallRunning) throw new FenviTorSyncCallRunningException("Sync Call is already running");
			
			try
			{
				asyncCallRunning = true;

	            if (EndTrigger == null) EndBytes = null;
	            else EndBytes = (byte[])EndTrigger.Clone();

	            ExpectedRecBytes = ExpectedByteCount;

	            BufferedBytes = 0;

	            TimeoutOccured = false;

	            // The timer starts before Send, so the timeout also covers the write itself,
	            // including per-byte delays.
	            if (msTimeoutValue > 0)
	            {
	                TimeoutTimer.Interval = msTimeoutValue;
	                TimeoutTimer.Enabled = true;
	            }

	            SendBuffer = (byte[])Data.Clone();

	            PhysicalAddress = Address;
	            Owner = NewOwner;
	            // SyncCall is cleared before Send, so the port's receive handler collects the
	            // reply and raises RecData.
	            SyncCall = false;
	            Send(Data, Address);
			}
			catch (Exception e)
			{
				// Clears the flag so a new call can be started after a failed send, then rethrows.
				asyncCallRunning = false;
				throw e;
			}
        }

        /// <summary>
        /// sends the data to the specified address
        /// an expected byte count and an EndTrigger can cause the call to return before a timeout occured
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, byte[] Data, string Address, int msTimeoutValue, int ExpectedByteCount, string HexStringEndTrigger)
        {
            SendData(NewOwner, Data, Address, msTimeoutValue, ExpectedByteCount, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// sends the data to the specified address
        /// an expected byte count can cause the call to return before a timeout occured
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, byte[] Data, string Address, int msTimeoutValue, int ExpectedByteCount)
        {
            SendData(NewOwner, Data, Address, msTimeoutValue, ExpectedByteCount, (byte[])null);
        }

        /// <summary>
        /// sends the data to the specified address
        /// EndTrigger can cause the call to return before a timeout occured
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, byte[] Data, string Address, int msTimeoutValue, byte[] EndTrigger)
        {
            SendData(NewOwner, Data, Address, msTimeoutValue, 0, EndTrigger);
        }

        /// <summary>
        /// sends the data to the specified address
        /// EndTrigger can cause the call to return before a timeout occured
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, byte[] Data, string Address, int msTimeoutValue, string HexStringEndTrigger)
        {
            SendData(NewOwner, Data, Address, msTimeoutValue, 0, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// sends the data to the specified address
        /// a timeout can cause the call to return (timeout is measured from first byte send)
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, byte[] Data, string Address, int msTimeoutValue)
        {
            SendData(NewOwner, Data, Address, msTimeoutValue, 0, (byte[])null);
        }

        /// <summary>
        /// sends the data to the specified address
        /// a timeout is used because there is not other event that could cause the call to return
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, byte[] Data, string Address)
        {
            SendData(NewOwner, Data, Address, 0, 0, (byte[])null);
        }







        /// <summary>
        /// sends the data to the specified address (specifies the port in the case of TCP/IP-connection)
        /// an expected byte count and an EndTrigger can cause the call to return before a timeout occured
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, string HexDataStr, string Address, int msTimeoutValue, int ExpectedByteCount, byte[] EndTrigger)
        {
            SendData(NewOwner, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, ExpectedByteCount, EndTrigger);
        }

        /// <summary>
        /// sends the data to the specified address
        /// an expected byte count and an EndTrigger can cause the call to return before a timeout occured
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, string HexDataStr, string Address, int msTimeoutValue, int ExpectedByteCount, string HexStringEndTrigger)
        {
            SendData(NewOwner, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, ExpectedByteCount, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// sends the data to the specified address
        /// an expected byte count can cause the call to return before a timeout occured
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, string HexDataStr, string Address, int msTimeoutValue, int ExpectedByteCount)
        {
            SendData(NewOwner, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, ExpectedByteCount, (byte[])null);
        }

        /// <summary>
        /// sends the data to the specified address
        /// EndTrigger can cause the call to return before a timeout occured
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, string HexDataStr, string Address, int msTimeoutValue, byte[] EndTrigger)
        {
            SendData(NewOwner, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, 0, EndTrigger);
        }

        /// <summary>
        /// sends the data to the specified address
        /// EndTrigger can cause the call to return before a timeout occured
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, string HexDataStr, string Address, int msTimeoutValue, string HexStringEndTrigger)
        {
            SendData(NewOwner, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, 0, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// sends the data to the specified address
        /// a timeout can cause the call to return (timeout is measured from first byte send)
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, string HexDataStr, string Address, int msTimeoutValue)
        {
            SendData(NewOwner, HexString.ToByteArray(HexDataStr), Address, msTimeoutValue, 0, (byte[])null);
        }

        /// <summary>
        /// sends the data to the specified address
        /// a timeout is used because there is not other event that could cause the call to return
        /// on return RecData()-Event will be raised
        /// if CallRunning == false a new call will be invocated; else this function will raise an exception
        /// </summary>
        public void SendData(object NewOwner, string HexDataStr, string Address)
        {
            SendData(NewOwner, HexString.ToByteArray(HexDataStr), Address, 0, 0, (byte[])null);
        }









        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public virtual void ContinueReceive(object NewOwner, int msTimeoutValue, int ExpectedByteCount, byte[] EndTrigger)
        {
            // With msTimeoutValue 0 or less, the previous Interval is kept and the timer is still
            // enabled. Neither running flag is checked or set here.
            if (msTimeoutValue > 0) TimeoutTimer.Interval = msTimeoutValue;
            TimeoutTimer.Enabled = true;

            ExpectedRecBytes = ExpectedByteCount;
            if (EndTrigger == null) EndBytes = null;
            else EndBytes = (byte[])EndTrigger.Clone();
            BufferedBytes = 0;
            TimeoutOccured = false;

            SyncCall = false;
            // Owner must be non-null for Timeout_Tick to complete the receive. With a null owner a
            // tick only stops the timer.
            Owner = NewOwner;
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public void ContinueReceive(object NewOwner, int msTimeoutValue, int ExpectedByteCount, string HexStringEndTrigger)
        {
            ContinueReceive(NewOwner, msTimeoutValue, ExpectedByteCount, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public void ContinueReceive(object NewOwner, int msTimeoutValue, byte[] EndTrigger)
        {
            ContinueReceive(NewOwner, msTimeoutValue, 0, EndTrigger);
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public void ContinueReceive(object NewOwner, int msTimeoutValue, string HexStringEndTrigger)
        {
            ContinueReceive(NewOwner, msTimeoutValue, 0, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public void ContinueReceive(object NewOwner, int msTimeoutValue, int ExpectedByteCount)
        {
            ContinueReceive(NewOwner, msTimeoutValue, ExpectedByteCount, (byte[])null);
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public void ContinueReceive(object NewOwner, int msTimeoutValue)
        {
            ContinueReceive(NewOwner, msTimeoutValue, 0, (byte[])null);
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public void ContinueReceive(object NewOwner)
        {
            ContinueReceive(NewOwner, 0, 0, (byte[])null);
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public virtual bool ContinueReceiveSync(object NewOwner, out byte[] RecData, int msTimeoutValue, int ExpectedByteCount, byte[] EndTrigger)
        {
            // Same sequence as SendDataSync, but nothing is sent. Neither running flag is checked
            // or set.
            TimeoutOccured = false;

            if (msTimeoutValue > 0) TimeoutTimer.Interval = msTimeoutValue;
            TimeoutTimer.Enabled = true;

            ExpectedRecBytes = ExpectedByteCount;
            if (EndTrigger == null) EndBytes = null;
            else EndBytes = (byte[])EndTrigger.Clone();
            BufferedBytes = 0;

            SyncCall = true;
            Owner = NewOwner;
            // Null Data makes SendSync skip the write and only wait for data.
            SendSync(null, "");

            TimeoutTimer.Enabled = false;

            RecData = GetBufferedBytes();

            ExpectedRecBytes = 0;
            EndBytes = null;
            BufferedBytes = 0;
            return TimeoutOccured;
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public bool ContinueReceiveSync(object NewOwner, out byte[] RecData, int msTimeoutValue, int ExpectedByteCount, string HexStringEndTrigger)
        {
            return ContinueReceiveSync(NewOwner, out RecData, msTimeoutValue, ExpectedByteCount, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public bool ContinueReceiveSync(object NewOwner, out byte[] RecData, int msTimeoutValue, byte[] EndTrigger)
        {
            return ContinueReceiveSync(NewOwner, out RecData, msTimeoutValue, 0, EndTrigger);
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public bool ContinueReceiveSync(object NewOwner, out byte[] RecData, int msTimeoutValue, string HexStringEndTrigger)
        {
            return ContinueReceiveSync(NewOwner, out RecData, msTimeoutValue, 0, HexString.ToByteArray(HexStringEndTrigger));
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public bool ContinueReceiveSync(object NewOwner, out byte[] RecData, int msTimeoutValue, int ExpectedByteCount)
        {
            return ContinueReceiveSync(NewOwner, out RecData, msTimeoutValue, ExpectedByteCount, (byte[])null);
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public bool ContinueReceiveSync(object NewOwner, out byte[] RecData, int msTimeoutValue)
        {
            return ContinueReceiveSync(NewOwner, out RecData, msTimeoutValue, 0, (byte[])null);
        }

        /// <summary>
        /// continues receiving until timeout, EndTrigger or ExpectedByteCount is hit
        /// timeout-time is counted since the last byte was received (not from the func call)
        /// a timeout of a value <= 0 will be ignored; value == 0 can lead to a deadlock
        /// TriggerBytes == null is possible if no end-trigger should be used
        /// </summary>
        public bool ContinueReceiveSync(object NewOwner, out byte[] RecData)
        {
            return ContinueReceiveSync(NewOwner, out RecData, 0, 0, (byte[])null);
        }


        protected bool RecDataReady()
        {
            return RecDataReady(false);
        }

        protected bool RecDataReady(bool IsTimeout)
        {
            // && binds tighter than ||. Completion happens when enough bytes have arrived, when
            // neither count nor trigger is set, when the trigger is found, or on timeout. For
            // example, with ExpectedRecBytes 5, 3 buffered bytes do not complete and 6 do. With
            // count 0 and no trigger, any data completes.
            if ((ExpectedRecBytes > 0) && (BufferedBytes >= ExpectedRecBytes) ||
                (ExpectedRecBytes == 0) && (EndBytes == null) ||
                TriggerBytesFound() ||
                IsTimeout ||
                TimeoutOccured)
            {
                // For sync calls only Owner is cleared, which ends the SendSync loop. The buffer
                // stays intact for the caller to copy.
                if (SyncCall)
                {
                    TimeoutOccured = IsTimeout || TimeoutOccured;
                    Owner = null;
                }
                else
                {
                    // Everything the event needs is copied before the state is reset, because the
                    // handler may start the next transfer.
                    byte[] ReceivedData = GetBufferedBytes();
                    int ReceivedExpectedByteCount = ExpectedRecBytes;
                    byte[] ReceivedTriggerBytes;
                    if (EndBytes == null) ReceivedTriggerBytes = null;
                    else ReceivedTriggerBytes = (byte[])EndBytes.Clone();

                    EndBytes = null;
                    ExpectedRecBytes = 0;
                    BufferedBytes = 0;
                    TimeoutTimer.Enabled = false;

		            TimeoutOccured = IsTimeout || TimeoutOccured;
                    
                    object TempOwner = Owner;
                    Owner = null;

					// The flag is cleared before the event is raised, so a handler can call
					// SendData again from inside RecData.
					asyncCallRunning = false;
                    
                    OnRecData(new EventArgsRecData
                                (
                                    TempOwner,
                                    Source,
                                    PhysicalAddress,
                                    SendBuffer,
                                    ReceivedData,
                                    ReceivedExpectedByteCount,
                                    ReceivedTriggerBytes,
                                    IsTimeout
                                ));
                }
		        return true;
            }

		    return false;
        }

        protected void OnRecData(EventArgsRecData e)
        {
            // Copied to a local, so an unsubscribe between the null check and the call cannot
            // leave a null delegate.
            RecDataDelegate Handler = recDataEvent;
            if (Handler != null) 
            {
            	if (Parent == null) throw new NullReferenceException("Property FenviTor.Parent must be set to a valid Control running in the main task (e.g. a form)");
            	
				// Invoke blocks the calling thread until the handler has run on Parent's thread.
				// On that thread itself the handler is called directly.
				if (Parent.InvokeRequired) 
				{
					SleepMutex.WaitOne();
					try { Parent.Invoke(Handler, new Object[]{this, e}); }
					finally { SleepMutex.ReleaseMutex(); }
				}
                else Handler(this,e);
            }
        }

        /// <summary>
        /// compares the content of the cyclic buffer starting at pos with the array EndBytes
        /// </summary>
        /// <param name="pos">start pos in - cyclic - buffer RecBuffer</param>
        /// <returns>true if bytes from buffer at pos are equal to the content of EndBytes</returns>
        private bool TriggerBytesHits(int pos)
        {
            // pos is one past the matched first byte, and EndBytes[1..] is compared with
            // RecBuffer[pos..]. For example, with a 2-byte trigger and pos 8, only RecBuffer[8] is
            // compared with EndBytes[1].
            for (int RecBufferIndex = pos; RecBufferIndex < (pos + EndBytes.Length - 1); RecBufferIndex++)
            {
                if (RecBuffer[RecBufferIndex] != EndBytes[RecBufferIndex - pos + 1]) return false;
            }
            return true;
        }

        /// <summary>
        /// comares the content of the cyclic buffer RecBuffer with the array EndBytes
        /// the cyclic buffer will be searched from it's end backwards to the beginning
        /// </summary>
        /// <returns>returns true if TriggerBytesHits for the first time</returns>
        private bool TriggerBytesFound()
        {
            if (EndBytes == null) return false;
            if (EndBytes.Length == 0) return false;
            // A trigger longer than the buffered data cannot match yet.
            if (EndBytes.Length > BufferedBytes) return false;

            // Searches from the last position where the whole trigger still fits, back to 0, so a
            // trigger anywhere in the buffer counts. For example, with 10 bytes buffered and a
            // 2-byte trigger, the search starts at index 8.
            for (int RecBufferIndex = BufferedBytes - EndBytes.Length; RecBufferIndex >= 0; RecBufferIndex--)
            {
                if (RecBuffer[RecBufferIndex] == EndBytes[0])
                {
                    if (EndBytes.Length == 1) return true;
                    if (TriggerBytesHits(RecBufferIndex + 1)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// returns a copy of the content od the cyclic buffer
        /// </summary>
        /// <returns></returns>
        private byte[] GetBufferedBytes()
        {
            // With BufferedBytes 0 this returns an empty array, not null.
            byte[] tmp = new byte[BufferedBytes];
            Array.Copy(RecBuffer, tmp, BufferedBytes);
            return tmp;
        }

        /// <summary>
        /// checks for availability of chars caused by EndTrigger, Timeout, ExpectedByteCount and raise event if needed
        /// and aborts a segment write in the case of Timeout
        /// resets in any way all buffering in the case of a call issued by Sync...()
        /// </summary>
        private void Timeout_Tick(object sender, EventArgs e)
        {
            // For async calls the send is aborted first; FenviTorSer's AbortSend does nothing.
            if (!SyncCall) AbortSend();
            // A non-null Owner means a call is still waiting, so completion is forced with
            // IsTimeout true. Otherwise the tick only stops the timer.
            if (Owner != null) RecDataReady(true);
            else TimeoutTimer.Enabled = false;
        }
    }

    /// <summary>
    /// Carries either a completed transfer or, when built by the Exception constructor, an error
    /// with Data null. Data and SendData are kept by reference, while TriggerBytes are cloned.
    /// </summary>
    public class EventArgsRecData : EventArgs
    {
        public byte[] Data;
        public int ExpectedByteCount;
        public byte[] TriggerBytes;
        public bool IsTimeout;
        public byte[] SendData;
        public string PhysicalAddress;
        public string Source;
        public object Owner;
        public Exception Exception;

        public EventArgsRecData()
        {
            Data = null;
            ExpectedByteCount = 0;
            TriggerBytes = null;
            IsTimeout = false;
            SendData = null;
            PhysicalAddress = "";
            Source = "";
            Owner = null;
            Exception = null;
        }
        
        public EventArgsRecData(object NewOwner, string NewSource, string NewPhysicalAddress, byte[] NewSendData, byte[] NewData)
        {
            Data = NewData;
            ExpectedByteCount = 0;
            TriggerBytes = null;
            IsTimeout = false;
            Source = NewSource;
            PhysicalAddress = NewPhysicalAddress;
            SendData = NewSendData;
            Owner = NewOwner;
            Exception = null;
        }

        public EventArgsRecData(object NewOwner, string NewSource, string NewPhysicalAddress, byte[] NewSendData, byte[] NewData, int NewExpectedByteCount, byte[] NewTriggerBytes)
        {
            Data = NewData;
            ExpectedByteCount = NewExpectedByteCount;
            if (NewTriggerBytes == null) TriggerBytes = null;
            else TriggerBytes = (byte[])NewTriggerBytes.Clone();
            IsTimeout = false;
            Source = NewSource;
            PhysicalAddress = NewPhysicalAddress;
            SendData = NewSendData;
            Owner = NewOwner;
            Exception = null;
        }

        public EventArgsRecData(object NewOwner, string NewSource, string NewPhysicalAddress, byte[] NewSendData, byte[] NewData, bool NewIsTimeout)
        {
            Data = NewData;
            ExpectedByteCount = 0;
            TriggerBytes = null;
            IsTimeout = NewIsTimeout;
            Source = NewSource;
            PhysicalAddress = NewPhysicalAddress;
            SendData = NewSendData;
            Owner = NewOwner;
            Exception = null;
        }

        public EventArgsRecData(object NewOwner, string NewSource, string NewPhysicalAddress, byte[] NewSendData, byte[] NewData, int NewExpectedByteCount, byte[] NewTriggerBytes, bool NewIsTimeout)
        {
            Data = NewData;
            ExpectedByteCount = NewExpectedByteCount;
            if (NewTriggerBytes == null) TriggerBytes = null;
            else TriggerBytes = (byte[])NewTriggerBytes.Clone();
            IsTimeout = NewIsTimeout;
            Source = NewSource;
            PhysicalAddress = NewPhysicalAddress;
            SendData = NewSendData;
            Owner = NewOwner;
            Exception = null;
        }

        public EventArgsRecData(object NewOwner, string NewSource, string NewPhysicalAddress, Exception NewException)        //only to be used by exception handlers and Usb device removal event
        {
            Data = null;
            ExpectedByteCount = 0;
            TriggerBytes = null;
            IsTimeout = false;
            SendData = null;
            PhysicalAddress = NewPhysicalAddress;
            Source = NewSource;
            Owner = NewOwner;
            Exception = NewException;
        }
    }
    #endregion FenviTor
}
