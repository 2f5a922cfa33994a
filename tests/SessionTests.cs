/*
 * Checks session objects that session.aspx stores through the gateway user. They persist between
 * requests of one user name and stay separate per name. An empty key is ignored, a missing value
 * removes the key, and clear empties everything.
 */
using Xunit;

public class SessionTests
{
	[Fact]
	public void ObjectsStayInTheUsersSessionBetweenRequests()
	{
		Web.Send("session.aspx?do=set&key=a&value=x", "sam");
		Web.Send("session.aspx?do=list&key=list", "sam");
		Assert.Equal("x|||2", Web.Send("session.aspx", "sam").Body);
		// sue has never stored anything, so she sees none of sam's objects.
		Assert.Equal("|||0", Web.Send("session.aspx", "sue").Body);
	}

	[Fact]
	public void NullRemovesAnEmptyKeyIsIgnoredAndClearRemovesAll()
	{
		Web.Send("session.aspx?do=set&key=a&value=x", "sid");
		Web.Send("session.aspx?do=set&key=b&value=y", "sid");
		// Setting with an empty key leaves both stored values unchanged, and a set without a value
		// then removes a.
		Assert.Equal("x|y||0", Web.Send("session.aspx?do=set&key=&value=z", "sid").Body);
		Assert.Equal("|y||0", Web.Send("session.aspx?do=set&key=a", "sid").Body);
		Web.Send("session.aspx?do=set&key=a&value=x", "sid");
		Assert.Equal("x|||0", Web.Send("session.aspx?do=remove&key=b", "sid").Body);
		Assert.Equal("|||0", Web.Send("session.aspx?do=clear", "sid").Body);
	}
}
