/*
 * Shows peers found by network discovery in a checked list and copies the checked ones into the
 * caller's friends list. The constructor subscribes ProcessNewlyDiscoveredPeers to the listener's
 * OnNewArrival event, and OnClosed removes it. Find Peers empties knownContacts and starts
 * discovery. Each answer is moved onto the form's thread, dropped if it is this client, already
 * listed or already a friend, and the list box is then rebuilt from knownContacts. The Add button
 * appends the checked contacts to friendsList, which is the caller's own ArrayList, and asks the
 * dock to repaint.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using log4net;

namespace InternalInstantMessenger
{
	/// <summary>
	/// Summary description for AddFriendForm.
	/// </summary>
	public class AddFriendForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.CheckedListBox knownContactsListBox;
		private System.Windows.Forms.Button FindPeersButton;
		private System.Windows.Forms.Button AddToFriendsButton;
		private System.Windows.Forms.Button CloseButton;
		private System.Windows.Forms.Button SelectAllButton;
		private System.Windows.Forms.Button ClearSelection;
		
		private IIMController iimc;
		private IIMDock iimDock;
		/// <summary>
		/// Belongs to the caller; additions made here show up in the dock's list.
		/// </summary>
		private ArrayList friendsList;
		/// <summary>
		/// The list box holds these same ClientInfo objects, which lets AddToFriendsButton_Click
		/// find each contact's row with Items.IndexOf.
		/// </summary>
		private ArrayList knownContacts;

        private static readonly ILog log = LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );

		private System.ComponentModel.Container components = null;

		public AddFriendForm( IIMController iimc, IIMDock iimDock, ArrayList friendsList )
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			knownContacts = new ArrayList();

			this.iimDock = iimDock;
			this.friendsList = friendsList;
			this.iimc = iimc;

			// OnClosed removes this handler; without that the listener would keep a reference to
			// this form.
			iimc.Cdals.OnNewArrival += new ListenServer.NewArrival( ProcessNewlyDiscoveredPeers );
		}

		private void UpdateKnownContactListBox()
		{
			// Every rebuild adds items unchecked, so ticks are lost on each arrival: with 2 of 3
			// rows checked, a fourth answer redraws all 4 rows unchecked.
			knownContactsListBox.Items.Clear();

			knownContactsListBox.BeginUpdate();

			foreach( ClientInfo ci in knownContacts )
			{
				knownContactsListBox.Items.Add( ci, false );
			}

			knownContactsListBox.EndUpdate();

			knownContactsListBox.Refresh();
		}

		public void ProcessNewlyDiscoveredPeers( object sender, Event e )
		{
			// answers arrive on the listener's thread: the form's own thread lists them
			if( this.InvokeRequired )
			{
				// Invoke blocks the listener thread until the form's thread has run this method;
				// the return keeps the body from running twice.
				this.Invoke( new ListenServer.NewArrival( ProcessNewlyDiscoveredPeers ), new object[] { sender, e } );
				return;
			}


			try
			{
				// A payload that is not a ClientInfo throws here and is only logged by the catch
				// below.
				ClientInfo aClientInfo = (ClientInfo)e.Payload;
                log.Debug(String.Format("Starting to Process discovered peer {0}", aClientInfo.UserName));

				bool duplicate = false;
				
				// first check if we are not adding ourselves
				if( aClientInfo.GUID.ToString().Equals( iimc.Me.GUID.ToString() ) )
				{
					duplicate = true;
				}

				// and check we do not have that contact already
				foreach( ClientInfo ci in knownContacts )
				{
					if( ci.GUID.ToString().Equals( aClientInfo.GUID.ToString() ) )
					{
						duplicate = true;
					}
				}

				// ... and check he isn't a friend already
				foreach( ClientInfo ci in friendsList )
				{
					if( ci.GUID.ToString().Equals( aClientInfo.GUID.ToString() ) )
					{
						duplicate = true;
					}
				}

				lock ( this )
				{
					// if not then add him and repaint list box
					if( !duplicate )
					{
						knownContacts.Add( aClientInfo );
					}

					// The count covers all contacts gathered since the last search, not just this
					// arrival; duplicates still repaint the list and re-enable Add.
					statusBar.Text = knownContacts.Count.ToString() + " new contacts found.";
					statusBar.Update();
                    log.Debug("Peer Processed, calling UpdateKnownContactListBox");
					UpdateKnownContactListBox();
					AddToFriendsButton.Enabled = true;
				}
			}
			catch ( Exception e2 )
			{
				log.Error( "Exception in ProcessNewlyDiscoveredPeers.", e2 );
			}
		}

		private void FindPeersButton_Click( object sender, System.EventArgs e )
		{
			// Starting from an empty list makes the count and rows reflect only answers to this
			// search.
			knownContacts.Clear();
			UpdateKnownContactListBox();

			// Answers arrive later, one at a time, through ProcessNewlyDiscoveredPeers.
			iimc.DiscoverPeers();
		}

		private void SelectAllButton_Click( object sender, System.EventArgs e )
		{
			for( int i = 0 ; i < knownContactsListBox.Items.Count ; i++ )
			{
				knownContactsListBox.SetItemChecked( i, true );
			}
		}

		private void ClearSelection_Click( object sender, System.EventArgs e )
		{
			for( int i = 0 ; i < knownContactsListBox.Items.Count ; i++ )
			{
				knownContactsListBox.SetItemChecked( i, false );
			}
		}

		private void AddToFriendsButton_Click( object sender, System.EventArgs e )
		{
			try
			{
				if ( knownContacts.Count > 0 )
				{
					// The button stays disabled after a successful add and is enabled again only
					// by "Nothing to do.", "No Contacts to add." or the next arrival.
					AddToFriendsButton.Enabled = false;
				
					bool some_selections = false;
					foreach( ClientInfo ci in knownContacts )
					{
						// Example: with 3 contacts and rows 0 and 2 checked, those 2 are appended
						// and "Done." is shown.
						if( knownContactsListBox.GetItemChecked( knownContactsListBox.Items.IndexOf( ci ) ) )
						{
							friendsList.Add( ci );
							some_selections = true;
						}
					}

					// now refresh the dock..
					//
					iimDock.RefreshFriendsListBox();

					if (some_selections)
					{
						MessageBox.Show( this, "Done." );
					}
					else
					{
						MessageBox.Show( this, "Nothing to do." );
						
						AddToFriendsButton.Enabled = true;
					}
				}
				else
				{
					MessageBox.Show( this, "No Contacts to add." );
					
					AddToFriendsButton.Enabled = true;
				}
			}
			catch ( Exception e2 )
			{
				log.Error( "Exception while adding foudn peers to friends list.", e2 );
			}
		}

		private void CloseButton_Click( object sender, System.EventArgs e )
		{
			this.Close();
		}

		/// <summary>
		/// However the form is closed, it no longer takes discovery answers.
		/// </summary>
		protected override void OnClosed( EventArgs e )
		{
			// A new delegate with the same target and method is equal to the one added, so this
			// removes the subscription.
			iimc.Cdals.OnNewArrival -= new ListenServer.NewArrival( ProcessNewlyDiscoveredPeers );
			base.OnClosed( e );
		}

		/// <summary>
		/// Enter triggers Find Peers (AcceptButton) and Escape triggers Close (CancelButton);
		/// CheckOnClick makes one click toggle a row.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(AddFriendForm));
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.knownContactsListBox = new System.Windows.Forms.CheckedListBox();
			this.FindPeersButton = new System.Windows.Forms.Button();
			this.AddToFriendsButton = new System.Windows.Forms.Button();
			this.CloseButton = new System.Windows.Forms.Button();
			this.SelectAllButton = new System.Windows.Forms.Button();
			this.ClearSelection = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 296);
			this.statusBar.Name = "statusBar";
			this.statusBar.Size = new System.Drawing.Size(256, 22);
			this.statusBar.TabIndex = 0;
			// 
			// knownContactsListBox
			// 
			this.knownContactsListBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.knownContactsListBox.CheckOnClick = true;
			this.knownContactsListBox.Location = new System.Drawing.Point(8, 16);
			this.knownContactsListBox.Name = "knownContactsListBox";
			this.knownContactsListBox.Size = new System.Drawing.Size(120, 259);
			this.knownContactsListBox.TabIndex = 1;
			// 
			// FindPeersButton
			// 
			this.FindPeersButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.FindPeersButton.Image = ((System.Drawing.Bitmap)(resources.GetObject("FindPeersButton.Image")));
			this.FindPeersButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.FindPeersButton.Location = new System.Drawing.Point(136, 16);
			this.FindPeersButton.Name = "FindPeersButton";
			this.FindPeersButton.Size = new System.Drawing.Size(112, 40);
			this.FindPeersButton.TabIndex = 2;
			this.FindPeersButton.Text = "&Find Peers";
			this.FindPeersButton.Click += new System.EventHandler(this.FindPeersButton_Click);
			// 
			// AddToFriendsButton
			// 
			this.AddToFriendsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.AddToFriendsButton.Image = ((System.Drawing.Bitmap)(resources.GetObject("AddToFriendsButton.Image")));
			this.AddToFriendsButton.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.AddToFriendsButton.Location = new System.Drawing.Point(136, 184);
			this.AddToFriendsButton.Name = "AddToFriendsButton";
			this.AddToFriendsButton.Size = new System.Drawing.Size(112, 40);
			this.AddToFriendsButton.TabIndex = 3;
			this.AddToFriendsButton.Text = "&Add Selected contacts to Friends";
			this.AddToFriendsButton.Click += new System.EventHandler(this.AddToFriendsButton_Click);
			// 
			// CloseButton
			// 
			this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.CloseButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CloseButton.Image = ((System.Drawing.Bitmap)(resources.GetObject("CloseButton.Image")));
			this.CloseButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.CloseButton.Location = new System.Drawing.Point(136, 240);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new System.Drawing.Size(112, 40);
			this.CloseButton.TabIndex = 4;
			this.CloseButton.Text = "&Close";
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// SelectAllButton
			// 
			this.SelectAllButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.SelectAllButton.Image = ((System.Drawing.Bitmap)(resources.GetObject("SelectAllButton.Image")));
			this.SelectAllButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.SelectAllButton.Location = new System.Drawing.Point(136, 72);
			this.SelectAllButton.Name = "SelectAllButton";
			this.SelectAllButton.Size = new System.Drawing.Size(112, 40);
			this.SelectAllButton.TabIndex = 5;
			this.SelectAllButton.Text = "&Select All";
			this.SelectAllButton.Click += new System.EventHandler(this.SelectAllButton_Click);
			// 
			// ClearSelection
			// 
			this.ClearSelection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.ClearSelection.Image = ((System.Drawing.Bitmap)(resources.GetObject("ClearSelection.Image")));
			this.ClearSelection.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.ClearSelection.Location = new System.Drawing.Point(136, 128);
			this.ClearSelection.Name = "ClearSelection";
			this.ClearSelection.Size = new System.Drawing.Size(112, 40);
			this.ClearSelection.TabIndex = 6;
			this.ClearSelection.Text = "C&lear Selection";
			this.ClearSelection.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.ClearSelection.Click += new System.EventHandler(this.ClearSelection_Click);
			// 
			// AddFriendForm
			// 
			this.AcceptButton = this.FindPeersButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.CloseButton;
			this.ClientSize = new System.Drawing.Size(256, 318);
			this.Controls.Add(this.ClearSelection);
			this.Controls.Add(this.SelectAllButton);
			this.Controls.Add(this.CloseButton);
			this.Controls.Add(this.AddToFriendsButton);
			this.Controls.Add(this.FindPeersButton);
			this.Controls.Add(this.knownContactsListBox);
			this.Controls.Add(this.statusBar);
			this.Name = "AddFriendForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "AddFriendForm";
			this.ResumeLayout(false);

		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
			// Runs whether disposing is true or false.
			MemoryManagement.FlushMemory();
		}
	}
}
