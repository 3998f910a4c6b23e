/*
 * With no server at the default loopback URL, the start still sends register and then shows the
 * ServerIsDown window.
 */
using Xunit;

public class StartTests
{
	[Fact]
	public void WithNoServerTheStartSendsRegisterAndShowsTheServerIsDownWindow()
	{
		using (var run = new GameRun(withServer: false))
		{
			string output = run.Play("wait 4", "screen");

			Assert.Contains("→ register", output);
			Assert.Contains("ServerIsDown", output.Substring(output.IndexOf("> screen")));
		}
	}
}
