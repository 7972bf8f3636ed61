/*
 * Base for parts that fill themselves from a decoded dictionary.
 */
using System.Collections.Generic;

public abstract class MessageComponent
{
	public abstract void Unserialize(Dictionary<string, object> dictionary);
}
