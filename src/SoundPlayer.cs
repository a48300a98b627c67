using System;
using System.Reflection;
using log4net;

namespace InternalInstantMessenger
{
	/// <summary>
	/// Plays the new-message sound. A missing file or no sound device is logged, never thrown,
	/// so a new conversation window still opens.
	/// </summary>
	public class SoundPlayer
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static void Play(string file)
		{
			try
			{
				new System.Media.SoundPlayer(file).Play();
			}
			catch(Exception e)
			{
				log.Error("Exception while playing " + file, e);
			}
		}
	}
}
