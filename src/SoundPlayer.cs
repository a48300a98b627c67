using System;
using System.Reflection;
using System.Threading;
using log4net;

namespace InternalInstantMessenger
{
	/// <summary>
	/// Plays the new-message sound on a thread of its own. A missing file or no sound device is
	/// logged there, never thrown, so a new conversation window still opens.
	/// </summary>
	public class SoundPlayer
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static void Play(string file)
		{
			Thread player = new Thread(() =>
			{
				try
				{
					new System.Media.SoundPlayer(file).PlaySync();
				}
				catch(Exception e)
				{
					log.Error("Exception while playing " + file, e);
				}
			});
			player.IsBackground = true;
			player.Start();
		}
	}
}
