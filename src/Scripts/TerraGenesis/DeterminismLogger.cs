/*
 * Static logging entry points whose methods do nothing. ShouldLogForDeterminism always returns
 * false, and frameIndexSinceLaunch is a public static int that starts at zero.
 */
using UnityEngine;


public static class DeterminismLogger
{
	public static int frameIndexSinceLaunch = 0;
	
	public static void Open( string in_levelName )
	{
	}
	
	public static void SetLaunchRatio( float in_launchRatio )
	{
	}
	
	public static void Close()
	{
	}
	
	public static bool ShouldLogForDeterminism() { return false; }
	
	public static void WriteLine() 
	{
	}
	
	public static void WriteLine( string in_text ) 
	{
		
	}
}
