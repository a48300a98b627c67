using System;
using System.Windows.Forms;
using Xunit;

namespace InternalInstantMessenger.Tests
{
	public class JobTests
	{
		public JobTests()
		{
			App.Start();
		}

		[Fact]
		public void Start_FirstRunAsksForSettingsThenShowsTheDock()
		{
			Assert.Contains("configuration file is either missing", App.FirstRunMessage);
			Assert.Equal("IIM Dock - Tester on " + System.Net.Dns.GetHostName(), App.Dock.Text);
			Assert.Equal("tester", App.Iimc.Me.UserName);
		}
	}
}
