/*
 * Describes one messenger user: names, machine, address, status, a GUID identity and a salted
 * password hash, with XML attribute mapping for XmlSerializer. ToString gives the label shown in
 * list boxes. The write-only Password property hashes plain text through GetPasswordHash, while
 * PasswordHash reads and writes the stored string unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace InternalInstantMessenger
{
	/// <summary>
	/// Summary description for ClientInfo.
	/// </summary>
	[Serializable()]
	public class ClientInfo
	{
		private string screenName;
		private string userName;
		private string computerName;
		private string computerIP;
		private string password;
		private StatusLevel status;
		private Guid guid;
		
		/// <summary>
		/// Each default instance gets a new random GUID and Offline status; the GUID attribute
		/// replaces it when XML is read.
		/// </summary>
		public ClientInfo()
		{
			screenName = "";
			userName = "";
			computerName = "";
			computerIP = "";
			password = "";
			status = StatusLevel.Offline;
			guid = Guid.NewGuid();
		}

		/// <summary>
		/// pw is stored as given, not hashed.
		/// </summary>
		public ClientInfo( string sn, string un, string cn, string ci, string pw, StatusLevel sl, Guid gd )
		{
			screenName = sn;
			userName = un;
			computerName = cn;
			computerIP = ci;
			password = pw;
			status = sl;
			guid = gd;
		}

		/// <summary>
		/// Example: screen name "ann", computer "pc1", Online gives "ann on pc1(Online)"; any other
		/// status leaves the parentheses empty.
		/// </summary>
		public override string ToString()
		{
			string st = "";
			switch( this.status )
			{
				case StatusLevel.Away:
					st = "Away";
					break;
				case StatusLevel.Busy:
					st = "Busy";
					break;
				case StatusLevel.Offline:
					st = "Offline";
					break;
				case StatusLevel.Online:
					st = "Online";
					break;
			}
			
			return screenName + " on " + computerName + "(" + st + ")";
		}

		/// <summary>
		/// This method hashes a given input with PBKDF2 and a random salt; the salt comes first
		/// </summary>
		/// <param name="strPlain"></param>
		/// <returns></returns>
		public static string GetPasswordHash( string strPlain )
		{
			// A fresh 16-byte random salt per call means the same password gives a different
			// string each time; checking a password needs the salt read back from the stored
			// value. Result: 32 hex salt characters, ":", then 40 hex characters of the 20-byte
			// hash, 73 in all.
			Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes( strPlain, 16, 10000 );
			
			string retVal = "";

			byte[] hash = pbkdf2.GetBytes( 20 );

			foreach( byte ab in pbkdf2.Salt )
			{
				retVal += string.Format( "{0:x2}", ab );
			}
			retVal += ":";
			foreach( byte ab in hash )
			{
				retVal += string.Format( "{0:x2}", ab );
			}

			return retVal;
		}

		[XmlAttribute()]
		public string ScreenName
		{
			get
			{
				return screenName;
			}
			set
			{
				screenName = value;
			}
		}

		[XmlAttribute()]
		public string UserName
		{
			get
			{
				return userName;
			}
			set
			{
				userName = value;
			}
		}

		[XmlAttribute()]
		public string ComputerName
		{
			get
			{
				return computerName;
			}
			set
			{
				computerName = value;
			}
		}

		[XmlAttribute()]
		public string ComputerIP
		{
			get
			{
				return computerIP;
			}
			set
			{
				computerIP = value;
			}
		}

		/// <summary>
		/// takes a raw input string and
		/// stores a hashed version of the password
		/// </summary>
		[XmlAttribute()]
		public string Password
		{
			// Every assignment rehashes with a new salt, so a stored hash assigned here would be
			// hashed again; use PasswordHash for that.
			set
			{
				this.password = GetPasswordHash( value );
			}
		}

		/// <summary>
		/// Kept out of the XML.
		/// </summary>
		[XmlIgnore()]
		public string PasswordHash
		{
			get
			{
				return this.password;
			}
			set
			{
				this.password = value;
			}
		}

		[XmlAttribute()]
		public StatusLevel Status
		{
			get
			{
				return this.status;
			}
			set
			{
				this.status = value;
			}
		}

		/// <summary>
		/// AddFriendForm compares contacts by this value.
		/// </summary>
		[XmlAttribute()]
		public Guid GUID
		{
			get
			{
				return this.guid;
			}
			set
			{
				this.guid = value;
			}
		}
	}
}
