/*
 * Checks profile settings that profile.aspx stores through the gateway user's GetProfileSection
 * and SetProfileSection, which keep sections per user name in memory for the run. Each test uses
 * its own user name, so saved sections cannot leak from one test into another.
 */
using Xunit;

public class ProfileTests
{
	// profile.aspx shows: a (default -1) | b (default "none") | Count | [0] | NoSave | a read by a new Section | the page's section
	[Fact]
	public void SettingsAreKeptByNameAndByPage()
	{
		// The plain request that follows reads the saved values back from the gateway store.
		// do=remove then drops a, which falls back to its default of -1.
		Assert.Equal("1|two|2|1|False|1|page", Web.Send("profile.aspx?do=save", "pat").Body);
		Assert.Equal("1|two|2|1|False|1|page", Web.Send("profile.aspx", "pat").Body);
		Assert.Equal("-1|two|1|two|False||page", Web.Send("profile.aspx?do=remove", "pat").Body);
	}

	[Fact]
	public void SaveSendsOnlyTheChangedComponents()
	{
		Web.Send("profile.aspx?do=save", "pam");
		Web.Send("profile.aspx?do=changed", "pam");
		Assert.Equal("10|other|2|10|False|10|page", Web.Send("profile.aspx", "pam").Body);
	}

	[Fact]
	public void NothingIsSavedWhenTheGatewaySaysNoSave()
	{
		// Without an Authorization header the user is "", and GetProfileSection sets noSave for
		// it. Nothing saved here therefore reaches the next request.
		Assert.Equal("1|two|2|1|True||page", Web.Send("profile.aspx?do=save").Body);
		Assert.Equal("-1|none|0||True||none", Web.Send("profile.aspx").Body);
	}

	[Fact]
	public void ReloadDropsChangesAndResetsClearWhatWasSaved()
	{
		Web.Send("profile.aspx?do=save", "per");
		Assert.Equal("1|two|2|1|False|1|page", Web.Send("profile.aspx?do=reload", "per").Body);
		// Going by the expected bodies, do=reset empties the settings section but keeps the page's
		// own section, while do=resetprofile clears both.
		Assert.Equal("-1|none|0||False||page", Web.Send("profile.aspx?do=reset", "per").Body);
		Web.Send("profile.aspx?do=save", "per");
		Assert.Equal("-1|none|0||False||none", Web.Send("profile.aspx?do=resetprofile", "per").Body);
	}
}
