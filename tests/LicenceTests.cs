/*
 * Checks that constructing FenviTorSer after this Register call opens an About form titled for the
 * control, and that SendData then throws "Port not assigned" with no asynchronous call left
 * running.
 */
using System;
using System.Windows.Forms;
using IxleRia.Communicate;
using Xunit;

namespace IxleRia.Communicate.Tests
{
	public class LicenceTests
	{
		[Fact]
		public void UnregisteredControlNagsAndNeedsAPort()
		{
			FenviTorSer.Register("Contoso", 0);
			FenviTorSer fenviTor = new FenviTorSer();

			Form about = null;
			foreach(Form form in Application.OpenForms)
				if(form is About) about = form;
			Assert.NotNull(about);
			Assert.Equal("About FenviTorSer", about.Text);
			about.Close();

			Exception ex = Assert.Throws<Exception>(() => fenviTor.SendData(this, new byte[] { 0x2A }, "COM1"));
			Assert.Equal("Port not assigned", ex.Message);
			Assert.False(fenviTor.AsyncCallRunning);
		}
	}
}
