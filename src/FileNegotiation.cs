/*
 * Holds a file name and an accepted flag; a new instance starts with an empty name and not
 * accepted, and both can be set freely.
 */
using System;
using log4net;

namespace InternalInstantMessenger
{
	public class FileNegotiation
	{
		private bool accepted;
		private System.String m_file;
		
		public System.String file
		{
			get
			{
				return m_file;
			}
			set
			{
				m_file = value;
			}
		}
		
		public bool Accepted
		{
			get
			{
				return accepted;
			}
			set
			{
				accepted = value;
			}
		}
		
		
		
		public FileNegotiation()
		{
			accepted = false;
			m_file = "";
		}
	}
}
