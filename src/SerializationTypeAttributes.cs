/*
 * Attributes that tag members for serialization; only SerializeAs carries data, the list of
 * strings given when it is built.
 */
using System;

public class SerializeAsSingleLetter : Attribute
{
}

public class SerializeAs : Attribute
{
	public SerializeAs(params string[] list)
	{
		this.list = list;
	}

	public string[] list;
}

public class SerializeAsSecondsFromNow : Attribute
{
}

public class SerializeAsSecondsElapsed : Attribute
{
}
