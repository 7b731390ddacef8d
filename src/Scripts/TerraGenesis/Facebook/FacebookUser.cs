/*
 * Holds plain data. FacebookUser keeps a user's profile fields, and FacebookFriend keeps one
 * friend record with its category, win count and sort index, and builds a display name.
 */
using UnityEngine;
 
/*
 * This script is used to parse and store the Json data retrieved from
 * FB.API() after making a request to https://graph.facebook.com/me
 */
public class FacebookUser
{
    public string id;
    public string name;
    public string firstName;
    public string lastName;
    public string email;
    public string gender;
	
}

public class FacebookFriend
{
	public enum FriendType
	{
		Invalid = -1,
		PlayingFriend,
		LogOnToFacebook,
		FriendInvite,
		RandomOpponent,
		NonPlayingFriend
	}
	
	public int userId;
	public string facebookId;
	public string name;
	public string firstName;
	public string lastName;
	public FriendType friendType;
	public int wins;
	public int sortIndex;
	
	public FacebookFriend(int in_userId, string in_id, string in_name, string in_firstName, string in_lastName, FriendType in_friendType = FriendType.PlayingFriend, int in_wins = 0)
	{
		userId = in_userId;
		facebookId = in_id;
		name = in_name;
		firstName = in_firstName;
		lastName = in_lastName;
		friendType = in_friendType;
		wins = in_wins;
	}
	
	public string NameToDisplay(int in_truncateLength) {
		// Joins first and last name and trims the result; for example, "Ann" and "" give "Ann". If
		// both are empty or blank, name is used instead. Either way the result is truncated to
		// in_truncateLength.
		string nameToDisplay = (firstName + " " + lastName).Trim();
		if (nameToDisplay.Length == 0)
			nameToDisplay = name;
		return Minority.Util.TruncateName(nameToDisplay, true, in_truncateLength);
	}
}
