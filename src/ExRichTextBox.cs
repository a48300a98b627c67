using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace InternalInstantMessenger
{
	/// <summary>
	/// A RichTextBox that appends text and whole RTF documents at its end and inserts pictures
	/// at the caret, for the conversation window's history and input boxes.
	/// </summary>
	public class ExRichTextBox : RichTextBox
	{
		private RtfColor higlightColor = RtfColor.White;
		private RtfColor textColor = RtfColor.Black;

		/// <summary>
		/// The background colour that AppendTextAsRtf writes.
		/// </summary>
		public RtfColor HiglightColor
		{
			get
			{
				return higlightColor;
			}
			set
			{
				higlightColor = value;
			}
		}

		/// <summary>
		/// The text colour that AppendTextAsRtf writes.
		/// </summary>
		public RtfColor TextColor
		{
			get
			{
				return textColor;
			}
			set
			{
				textColor = value;
			}
		}

		/// <summary>
		/// Appends text at the end in the given font (the box's own when null), in TextColor on
		/// HiglightColor.
		/// </summary>
		public void AppendTextAsRtf(string text, Font font)
		{
			if(font == null)
			{
				font = this.Font;
			}
			Color fore = Color.FromName(textColor.ToString());
			Color back = Color.FromName(higlightColor.ToString());

			StringBuilder rtf = new StringBuilder();
			rtf.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0\fnil\fcharset0 ").Append(font.Name).Append(";}}");
			rtf.AppendFormat(@"{{\colortbl ;\red{0}\green{1}\blue{2};\red{3}\green{4}\blue{5};}}",
				fore.R, fore.G, fore.B, back.R, back.G, back.B);
			rtf.Append(@"\f0\cf1\highlight2\fs").Append((int)Math.Round(font.SizeInPoints * 2));
			if(font.Bold) rtf.Append(@"\b");
			if(font.Italic) rtf.Append(@"\i");
			if(font.Underline) rtf.Append(@"\ul");
			if(font.Strikeout) rtf.Append(@"\strike");
			rtf.Append(' ');
			foreach(char c in text)
			{
				if(c == '\\' || c == '{' || c == '}')
					rtf.Append('\\').Append(c);
				else if(c == '\n')
					rtf.Append(@"\par ");
				else if(c > 127)
					rtf.Append(@"\u").Append((int)(short)c).Append('?');
				else
					rtf.Append(c);
			}
			rtf.Append('}');
			// not through AppendRtf: taking the document back in would end the input with a new line
			this.Select(this.TextLength, 0);
			this.SelectedRtf = rtf.ToString();
		}

		/// <summary>
		/// Appends an RTF document at the end. Mono draws the lines that follow such an insertion
		/// on top of each other; taking the whole document back in lays them out again.
		/// </summary>
		public void AppendRtf(string rtf)
		{
			this.Select(this.TextLength, 0);
			this.SelectedRtf = rtf;
			this.Rtf = this.Rtf;
		}

		/// <summary>
		/// Inserts the picture at the caret as an RTF picture (PNG data).
		/// </summary>
		public void InsertImage(Image image)
		{
			StringBuilder rtf = new StringBuilder();
			rtf.Append(@"{\rtf1\ansi{\pict\pngblip");
			rtf.Append(@"\picw").Append(image.Width).Append(@"\pich").Append(image.Height);
			rtf.Append(@"\picwgoal").Append(image.Width * 15).Append(@"\pichgoal").Append(image.Height * 15).Append(' ');
			using(MemoryStream png = new MemoryStream())
			{
				image.Save(png, ImageFormat.Png);
				foreach(byte b in png.ToArray())
				{
					rtf.Append(b.ToString("x2"));
				}
			}
			rtf.Append("}}");
			this.SelectedRtf = rtf.ToString();
		}

		/// <summary>
		/// Scrolls so that the last line shows.
		/// </summary>
		public void ScrollToEnd()
		{
			this.Select(this.TextLength, 0);
			this.ScrollToCaret();
		}
	}
}
