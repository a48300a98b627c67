using System;
using System.Drawing;

namespace InternalInstantMessenger
{
	/// <summary>
	/// A smiley picture and the two-character shortcut, such as ":)", that the input box
	/// replaces with it.
	/// </summary>
	public class Emoticon
	{
		private Bitmap image;
		private string str;

		public Emoticon(Bitmap image, string str)
		{
			this.image = image;
			this.str = str;
		}

		public Image Image
		{
			get
			{
				return image;
			}
		}

		public string Str
		{
			get
			{
				return str;
			}
		}
	}
}
