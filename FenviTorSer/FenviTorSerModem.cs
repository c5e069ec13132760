using System.IO.Ports;

namespace IxleRia.Communicate {
	/// <summary>
	/// Wie der Name bereits aussagt kommt diese Communikationsklasse für ein Modem zum Einsatz
	/// </summary>
	public class FenviTorSerModem:FenviTorSer
	{
		public FenviTorSerModem()
		{
		}
		
		public FenviTorSerModem(SerialPort NewPort) : base(NewPort) {
		}

		protected override void Send(byte[] Data,string Address) {
            base.Send(Data,Address);
        }
		
		/// <summary>
		/// The command is written with the port's NewLine appended, bypassing Send and its Address.
		/// </summary>
		public void SendCommand(string Command) {
            Port.WriteLine(Command);
		}
		
	}
}
