/*
 * Wraps FacebookAndroid in static calls: init, isSessionValid, login, logout and showDialog pass
 * their arguments unchanged to the FacebookAndroid method of the same name and return its result.
 */
using System.Collections.Generic;


public class MinorityFacebook
{
	public static void init( bool printKeyHash = true )
	{
		FacebookAndroid.init( printKeyHash );
	}
	
	public static bool isSessionValid()
	{
		return FacebookAndroid.isSessionValid();
	}
	
	public static void login()
	{
		FacebookAndroid.login();
	}
	
	public static void logout()
	{
		FacebookAndroid.logout();
	}
	
	public static void showDialog( string dialogType, Dictionary<string,string> parameters )
	{
		FacebookAndroid.showDialog( dialogType, parameters );
	}
	
	public static void setSessionLoginBehavior( FacebookSessionLoginBehavior in_behavior )
	{
	
	}
}
