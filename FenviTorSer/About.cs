using System;
using System.Drawing;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

namespace IxleRia.Communicate {
	/// <summary>
	/// This dialog shows the assembly attributes together with a fixed notice.
	/// </summary>
	public class About : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.TextBox textBoxDescription;
		private System.Windows.Forms.Button btnOK;
	
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			// Components are released only on an explicit Dispose, not from the finalizer.
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
				# region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.textBoxDescription = new System.Windows.Forms.TextBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBoxDescription
            // 
            this.textBoxDescription.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxDescription.Location = new System.Drawing.Point(8, 3);
            this.textBoxDescription.Multiline = true;
            this.textBoxDescription.Name = "textBoxDescription";
            this.textBoxDescription.ReadOnly = true;
            this.textBoxDescription.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxDescription.Size = new System.Drawing.Size(229, 236);
            this.textBoxDescription.TabIndex = 4;
            this.textBoxDescription.Text = "Description";
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(165, 245);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(72, 20);
            this.btnOK.TabIndex = 5;
            this.btnOK.Text = "OK";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // About
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.textBoxDescription);
            this.Menu = this.mainMenu1;
            this.Name = "About";
            this.Text = "About FenviTorSer";
            this.ResumeLayout(false);

		}
				#endregion
		public About()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// This replaces the designer caption; without a title attribute it reads "About "
			// only.
			this.Text = String.Format("About {0}", AssemblyTitle);
			// This gives the text box equal margins on both sides, e.g. a width of 240 with Left 8
			// gives 224.
			textBoxDescription.Width=this.Width-2*textBoxDescription.Left;
			textBoxDescription.Text=AssemblyProduct+" "+String.Format("Version {0}",AssemblyVersion)+"\r\n"+
				this.AssemblyCopyright+"\r\n\r\n"+
				"Dieses Steuerelement ist nicht für diese Anwendung registriert!\r\n\r\n"+
				"Wenn Sie eigene Anwendungen mit diesem Steuerelement erstellen wollen wenden Sie sich bitte an die "+
				"Firma 'Contoso Elektronik'\r\nEmail: info@contoso-elektronik.example\r\nInternet: http://www.contoso-elektronik.example";
            // The dialog is kept above other windows, including forms that are TopMost themselves.
            this.TopMost=true;
		}

        public string AssemblyTitle {
			get {
				// Get all Title attributes on this assembly
                object[] attributes =
                    Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute),false);
				// If there is at least one Title attribute
				if (attributes.Length>0) {
					// Select the first one
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute) attributes[0];
					// If it is not an empty string, return it
					if (titleAttribute.Title !="") {
						return titleAttribute.Title;
                    }
				}
				// If there was no Title attribute, or if the Title attribute was the empty string, return an empty string
                return "";
			}
		}

		public string AssemblyVersion {
			get {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
			}
		}

		public string AssemblyDescription {
			get {
				// Get all Description attributes on this assembly
                object[] attributes =
                    Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute),false);
				// If there aren't any Description attributes, return an empty string
				if (attributes.Length == 0) {
					return "";
				}
				// If there is a Description attribute, return its value
				return ((AssemblyDescriptionAttribute)attributes[0]).Description;
			}
		}

        public string AssemblyProduct {
			get {
				// Get all Product attributes on this assembly
                object[] attributes =
                    Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute),false);
				// If there aren't any Product attributes, return an empty string
				if (attributes.Length == 0) {
					return "";
				}
				// If there is a Product attribute, return its value
				return ((AssemblyProductAttribute)attributes[0]).Product;
			}
		}

        public string AssemblyCopyright {
			get {
				// Get all Copyright attributes on this assembly
                object[] attributes =
                    Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute),false);
				// If there aren't any Copyright attributes, return an empty string
				if (attributes.Length == 0) {
					return "";
				}
				// If there is a Copyright attribute, return its value
				return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
			}
		}

        public string AssemblyCompany {
			get {
				// Get all Company attributes on this assembly
                object[] attributes = Assembly.GetExecutingAssembly().
                    GetCustomAttributes(typeof(AssemblyCompanyAttribute),false);
				// If there aren't any Company attributes, return an empty string
				if (attributes.Length == 0) {
					return "";
				}
				// If there is a Company attribute, return its value
				return ((AssemblyCompanyAttribute)attributes[0]).Company;
			}
		}

		private void btnOK_Click(object sender, System.EventArgs e) {
            this.Close();
		}
	}
}
