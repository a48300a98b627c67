/*
 * Lets the user pick friends to add to a conversation and appends the picked ones to the members
 * list the caller passed in. RefreshFriendsListBox builds the list from iimc.FriendsList. It
 * leaves out anyone already in members, the local user and the target, and shows only friends who
 * are Away, Busy or Online. Each item carries its friend's GUID, which OKButton_Click uses to find
 * the ClientInfo again. Cancel closes the form without touching members.
 */
using System;
using System.Net.Sockets;
using System.Collections; 
using System.ComponentModel;
using System.Drawing; 
using System.Reflection;
using System.Windows.Forms; 
using log4net;

namespace InternalInstantMessenger
{
	public class InviteOthersForm : System.Windows.Forms.Form
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private System.Windows.Forms.Button OKButton;
		private System.Windows.Forms.Button FormCancelButton;
		private System.Windows.Forms.ListView friendsListView;
		private System.Windows.Forms.Button SelectAllButton;
		private System.Windows.Forms.Button ClearSelectionButton;

		private IIMController iimc;
		private ArrayList members;
		private ClientInfo target;
		
		private System.ComponentModel.Container components = null;

		public InviteOthersForm(IIMController iimc, ClientInfo target, ArrayList members)
		{
			InitializeComponent();
			
			this.iimc = iimc;
			this.members = members;
			this.target = target;

			// Image indices 0 to 3 in this list match the status icons picked in
			// RefreshFriendsListBox: Away, Busy, Offline and Online.
			this.friendsListView.SmallImageList = iimc.Icons;
			this.friendsListView.LargeImageList = iimc.Icons;  

			RefreshFriendsListBox();
		}

		public void RefreshFriendsListBox()
		{
			friendsListView.Items.Clear();

			friendsListView.BeginUpdate();
			bool isCurrent;
			int idx;
				
			foreach(ClientInfo contact in iimc.FriendsList)
			{
				isCurrent = false;

				// A match against any member excludes the contact.
				foreach(ClientInfo member in members)
					if(member.GUID.CompareTo(contact.GUID) == 0)
						isCurrent = true;
			
				if(contact.GUID.CompareTo(iimc.Me.GUID) == 0 ||
					contact.GUID.CompareTo(target.GUID) == 0)
					isCurrent = true;
		
				if(!isCurrent)
				{
					// A status the switch does not cover keeps the default 2, the same as Offline,
					// so that contact is hidden.
					idx = 2;
					switch(contact.Status)
					{
						case StatusLevel.Away:
							idx = 0;
							break;
						case StatusLevel.Busy:
							idx = 1;
							break;
						case StatusLevel.Offline:
							idx = 2;
							break;
						case StatusLevel.Online:
							idx = 3;
							break;
					}

					// Offline contacts (index 2) are never listed. For example, a Busy contact
					// gets idx 1, is listed and shows icon 1.
					if(idx == 0 || idx == 1 || idx == 3)
					{
						ListViewItem li = new ListViewItem();
						li.Text = contact.ScreenName;
						// The GUID is stored boxed in Tag and unboxed with a (Guid) cast when OK
						// is clicked.
						li.Tag = contact.GUID;
						li.ImageIndex = idx;
						friendsListView.Items.Add(li);
					}
				}
			}		
			friendsListView.EndUpdate();
		}

		private void SelectAllButton_Click(object sender, System.EventArgs e)
		{
			friendsListView.BeginUpdate();
			foreach(ListViewItem li in friendsListView.Items)
			{
				li.Selected = true;
			}
			friendsListView.EndUpdate();
		}

		private void ClearSelectionButton_Click(object sender, System.EventArgs e)
		{
			friendsListView.BeginUpdate();
			foreach(ListViewItem li in friendsListView.Items)
			{
				li.Selected = false;
			}
			friendsListView.EndUpdate();
		}

		private void OKButton_Click(object sender, System.EventArgs e)
		{
			foreach(int o in friendsListView.SelectedIndices)
			{
				ListViewItem li =  friendsListView.Items[o];
				
				foreach(ClientInfo contact in iimc.FriendsList)
				{
					if(contact.GUID == (Guid)li.Tag)
					{
						// The first invitee added to an empty list brings the local user and the
						// target in ahead of it. Picking A and B from an empty list gives me,
						// target, A, B.
						if(members.Count == 0)
						{
							members.Add(iimc.Me);
							members.Add(target);
						}

						members.Add(contact);
						// Stopping at the first GUID match means each selected item adds at most
						// one contact.
						break;
					}
				}
			}
			this.Close();
		}

		private void FormCancelButton_Click(object sender, System.EventArgs e)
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
			this.friendsListView = new System.Windows.Forms.ListView();
			this.SelectAllButton = new System.Windows.Forms.Button();
			this.ClearSelectionButton = new System.Windows.Forms.Button();
			this.OKButton = new System.Windows.Forms.Button();
			this.FormCancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// friendsListView
			// 
			this.friendsListView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.friendsListView.HideSelection = false;
			this.friendsListView.Location = new System.Drawing.Point(8, 8);
			this.friendsListView.Name = "friendsListView";
			this.friendsListView.Size = new System.Drawing.Size(196, 116);
			this.friendsListView.TabIndex = 0;
			// 
			// SelectAllButton
			// 
			this.SelectAllButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.SelectAllButton.Location = new System.Drawing.Point(212, 8);
			this.SelectAllButton.Name = "SelectAllButton";
			this.SelectAllButton.TabIndex = 1;
			this.SelectAllButton.Text = "Select All";
			this.SelectAllButton.Click += new System.EventHandler(this.SelectAllButton_Click);
			// 
			// ClearSelectionButton
			// 
			this.ClearSelectionButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.ClearSelectionButton.Location = new System.Drawing.Point(212, 40);
			this.ClearSelectionButton.Name = "ClearSelectionButton";
			this.ClearSelectionButton.TabIndex = 2;
			this.ClearSelectionButton.Text = "Clear Selection";
			this.ClearSelectionButton.Click += new System.EventHandler(this.ClearSelectionButton_Click);
			// 
			// OKButton
			// 
			this.OKButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.OKButton.Location = new System.Drawing.Point(212, 68);
			this.OKButton.Name = "OKButton";
			this.OKButton.TabIndex = 3;
			this.OKButton.Text = "Ok";
			this.OKButton.Click += new System.EventHandler(this.OKButton_Click);
			// 
			// FormCancelButton
			// 
			this.FormCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.FormCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.FormCancelButton.Location = new System.Drawing.Point(212, 100);
			this.FormCancelButton.Name = "FormCancelButton";
			this.FormCancelButton.TabIndex = 4;
			this.FormCancelButton.Text = "Cancel";
			this.FormCancelButton.Click += new System.EventHandler(this.FormCancelButton_Click);
			// 
			// InviteOthersForm
			// 
			this.AcceptButton = this.OKButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(296, 134);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		   this.FormCancelButton,
																		   this.OKButton,
																		   this.ClearSelectionButton,
																		   this.SelectAllButton,
																		   this.friendsListView});
			this.Name = "InviteOthersForm";
			this.Text = "InviteOthersForm";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
