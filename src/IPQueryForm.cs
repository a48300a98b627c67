/*
 * Shows a dialog with one radio button for each label passed in, stacked under a fixed prompt,
 * with the first one checked. Each new button is also added to the list the caller passes in, so
 * the caller's list holds the buttons and can be read once the form closes. The OK button only
 * closes the form.
 */
using System;
using System.Drawing;
using System.Collections ;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using log4net;

namespace InternalInstantMessenger
{
	/// <summary>
	/// Summary description for IPQueryForm.
	/// </summary>
	public class IPQueryForm : System.Windows.Forms.Form
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.PictureBox pictureBox1;
		public System.Collections.ArrayList radioButtons;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public IPQueryForm(int numControls , ArrayList lables ,ArrayList radioButtons)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.radioButtons = radioButtons;

			// The first button goes at y=58, just below the prompt label, which ends at 8+48=56.
			// Each later button sits 24 pixels lower, so y runs 58, 82, 106 and so on.
			int pos =58;

			this.SuspendLayout();
			for(int i =0 ;i < numControls;i++)
			{
				RadioButton  radiobutton = new RadioButton();
				radiobutton.Visible = true;
				// The caller must pass at least numControls strings in lables.
				radiobutton.Text = (string)lables[i];
				radiobutton.Size = new Size(112,24);
				radiobutton.Location = new System.Drawing.Point(24,pos);
				// Buttons in the same container uncheck each other, so only one stays selected.
				// When numControls is 0, no button is created and none is checked.
				if(i == 0) 
					radiobutton.Checked = true;
				radioButtons.Add(radiobutton);
				pos += 24;
				// The form grows by one button's height for each option, so three options add 72
				// pixels. The OK button is anchored bottom-right, so it moves down with the form.
				this.Height += 24;
				Controls.Add(radiobutton);

			}
			this.ResumeLayout(false);
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );

			MemoryManagement.FlushMemory();

		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(IPQueryForm));
			this.button1 = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.button1.BackColor = System.Drawing.SystemColors.Control;
			this.button1.Location = new System.Drawing.Point(204, 164);
			this.button1.Name = "button1";
			this.button1.TabIndex = 0;
			this.button1.Text = "&Ok";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(48, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(240, 48);
			this.label1.TabIndex = 1;
			this.label1.Text = "You have multiple IP addresses. Please select which one your  contacts should use" +
				" to send messages to you.";
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(8, 8);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(32, 32);
			this.pictureBox1.TabIndex = 2;
			this.pictureBox1.TabStop = false;
			// 
			// IPQueryForm
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(288, 198);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.pictureBox1,
																		  this.label1,
																		  this.button1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "IPQueryForm";
			this.Text = "IPQueryForm";
			this.ResumeLayout(false);

		}
		#endregion

	}
}
