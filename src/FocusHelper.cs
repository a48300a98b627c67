/*
 * Reports whether a Windows Forms control or anything nested under it has input focus, logging
 * each check at debug level.
 */
using System.Windows.Forms;
using log4net;
using System.Reflection;



namespace InternalInstantMessenger
{
	internal class FocusHelper
	{

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );

		public static bool HasFocus(Control control){

            log.Debug("Checking State of Control: " + control.Name + " Is it focused? " + control.Focused.ToString());
			if (control.Focused)
			{
				return true;
			}

            log.Debug("Checking State of Control: " + control.Name + " Is it focused? " + control.ContainsFocus.ToString());
			if (control.ContainsFocus)
			{
				return true;
			}
			// Recurses depth-first through child controls and stops at the first one that reports
			// focus; a control with no children returns false.
			foreach (Control child in control.Controls)
			{
				if (HasFocus(child))
				{
					return true;
				}
			}
			return false;
		}

	}
}
