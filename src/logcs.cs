using System;

/// <summary>
/// 日志: one line per call on standard error, with the time, the level and the tag.
/// </summary>
public class logcs
{
	private string tag;

	public logcs(string tag)
	{
		this.tag = tag;
	}

	public void fatal(string msg)
	{
		write("FATAL", msg);
	}
	public void info(string msg)
	{
		write("INFO", msg);
	}
	public void debug(string msg)
	{
		write("DEBUG", msg);
	}

	private void write(string level, string msg)
	{
		Console.Error.WriteLine(DateTime.Now.t_str() + " " + level + " " + tag + " " + msg);
	}
}
