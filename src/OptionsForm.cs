/*
 * A fixed dialog that edits the controller's own ClientInfo. The constructor copies the screen and
 * user names into the boxes. OK writes them back, then saves and reloads the config and closes
 * with OK. Cancel closes through the DialogResult its button carries, and writes nothing.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace InternalInstantMessenger
{
	/// <summary>
	/// The user's settings: screen name, user name and password. OK stores them in the
	/// controller's ClientInfo and saves the config.
	/// </summary>
	public class OptionsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label ScreenNameLabel;
		private System.Windows.Forms.Label UserNameLabel;
		private System.Windows.Forms.Label PasswordLabel;
		private System.Windows.Forms.TextBox ScreenNameTextBox;
		private System.Windows.Forms.TextBox UserNameTextBox;
		private System.Windows.Forms.TextBox PasswordTextBox;
		private System.Windows.Forms.Button OKButton;
		private System.Windows.Forms.Button FormCancelButton;

		private IIMController iimc;

		private System.ComponentModel.Container components = null;

		public OptionsForm(IIMController iimc)
		{
			InitializeComponent();

			this.iimc = iimc;

			// only the hash of the password is kept, so the password box starts empty
			ScreenNameTextBox.Text = iimc.Me.ScreenName;
			UserNameTextBox.Text = iimc.Me.UserName;
		}

		/// <summary>
		/// The password is changed only when one was typed. Reloading the saved config fills
		/// the computer's name and address, as at start.
		/// </summary>
		private void OKButton_Click(object sender, System.EventArgs e)
		{
			iimc.Me.ScreenName = ScreenNameTextBox.Text;
			iimc.Me.UserName = UserNameTextBox.Text;
			// An empty box leaves the stored hash as it is, so opening and confirming the dialog
			// never clears the password.
			if(PasswordTextBox.Text.Length > 0)
			{
				iimc.Me.Password = PasswordTextBox.Text;
			}

			// The save comes before the load, so the reload reads back the values just written.
			iimc.SaveConfig();
			iimc.LoadConfig();

			// Lets a caller of ShowDialog tell OK from Cancel.
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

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
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.ScreenNameLabel = new System.Windows.Forms.Label();
			this.UserNameLabel = new System.Windows.Forms.Label();
			this.PasswordLabel = new System.Windows.Forms.Label();
			this.ScreenNameTextBox = new System.Windows.Forms.TextBox();
			this.UserNameTextBox = new System.Windows.Forms.TextBox();
			this.PasswordTextBox = new System.Windows.Forms.TextBox();
			this.OKButton = new System.Windows.Forms.Button();
			this.FormCancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// ScreenNameLabel
			// 
			this.ScreenNameLabel.Location = new System.Drawing.Point(8, 12);
			this.ScreenNameLabel.Name = "ScreenNameLabel";
			this.ScreenNameLabel.Size = new System.Drawing.Size(80, 16);
			this.ScreenNameLabel.Text = "Screen name:";
			// 
			// UserNameLabel
			// 
			this.UserNameLabel.Location = new System.Drawing.Point(8, 44);
			this.UserNameLabel.Name = "UserNameLabel";
			this.UserNameLabel.Size = new System.Drawing.Size(80, 16);
			this.UserNameLabel.Text = "User name:";
			// 
			// PasswordLabel
			// 
			this.PasswordLabel.Location = new System.Drawing.Point(8, 76);
			this.PasswordLabel.Name = "PasswordLabel";
			this.PasswordLabel.Size = new System.Drawing.Size(80, 16);
			this.PasswordLabel.Text = "Password:";
			// 
			// ScreenNameTextBox
			// 
			this.ScreenNameTextBox.Location = new System.Drawing.Point(96, 8);
			this.ScreenNameTextBox.Name = "ScreenNameTextBox";
			this.ScreenNameTextBox.Size = new System.Drawing.Size(160, 20);
			this.ScreenNameTextBox.TabIndex = 0;
			// 
			// UserNameTextBox
			// 
			this.UserNameTextBox.Location = new System.Drawing.Point(96, 40);
			this.UserNameTextBox.Name = "UserNameTextBox";
			this.UserNameTextBox.Size = new System.Drawing.Size(160, 20);
			this.UserNameTextBox.TabIndex = 1;
			// 
			// PasswordTextBox
			// 
			this.PasswordTextBox.Location = new System.Drawing.Point(96, 72);
			this.PasswordTextBox.Name = "PasswordTextBox";
			this.PasswordTextBox.PasswordChar = '*';
			this.PasswordTextBox.Size = new System.Drawing.Size(160, 20);
			this.PasswordTextBox.TabIndex = 2;
			// 
			// OKButton
			// 
			this.OKButton.Location = new System.Drawing.Point(100, 108);
			this.OKButton.Name = "OKButton";
			this.OKButton.TabIndex = 3;
			this.OKButton.Text = "OK";
			this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
			// 
			// FormCancelButton
			// 
			this.FormCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.FormCancelButton.Location = new System.Drawing.Point(182, 108);
			this.FormCancelButton.Name = "FormCancelButton";
			this.FormCancelButton.TabIndex = 4;
			this.FormCancelButton.Text = "Cancel";
			// 
			// OptionsForm
			// 
			this.AcceptButton = this.OKButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.FormCancelButton;
			this.ClientSize = new System.Drawing.Size(266, 142);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.FormCancelButton,
																		  this.OKButton,
																		  this.PasswordTextBox,
																		  this.UserNameTextBox,
																		  this.ScreenNameTextBox,
																		  this.PasswordLabel,
																		  this.UserNameLabel,
																		  this.ScreenNameLabel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "OptionsForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "IIM Options";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
