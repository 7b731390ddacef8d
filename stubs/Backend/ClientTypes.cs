// The plain stand-in for the game's server (not the real server): the client's names that ServerDatas.cs needs to compile here.
using System;

// Same names and order as the RequestErrorDetails declared in GameServer.cs.
public enum RequestErrorDetails
{
	NoError,
	WebError_Unknown,
	WebError_NoConnection,
	WebError_Exception,
	WebError_NoData,
	WebError_Serialization,
	WebError_Unauthorized,
	FacebookError_Unknown,
	FacebookError_UserLoginCancelled,
	FacebookError_SystemLoginDisallowedWithoutError,
	ServerError_Unknown,
	ServerError_DoesNotExist,
	ServerError_InvalidUserIndex,
	ServerError_ChallengeClosedOrDeleted,
	ServerError_ChallengeNoResultYet,
	ServerError_ChallengeAlreadyClosed,
	ServerError_ChallengeAlreadyDeleted,
	ServerError_ChallengeAlreadyUpdated,
	ServerError_ChallengeAlreadyAccepted,
	ServerError_ChallengeTurnAlreadyEnded,
	ServerError_InvalidChallengeUser,
	ServerError_StoryScoreNotImproved,
	ServerError_ReceiptVerificationError,
	ServerError_ReceiptAlreadyVerified,
	ServerError_InvalidTime,
	ServerError_VersionMismatch,
	ServerError_MaintenanceMode,
	ServerError_UnknownGooglePayload,
	ServerError_InvalidBundleIdentifier,
	ServerError_NoStoryResultYet
}

namespace Minority
{
	internal static class Util
	{
		internal static string TruncateName(string in_name, bool in_ellipsis, int in_maxLength)
		{
			if (in_name == null || in_name.Length <= in_maxLength)
			{
				return in_name;
			}
			return in_ellipsis ? in_name.Substring(0, Math.Max(0, in_maxLength - 3)) + "..." : in_name.Substring(0, in_maxLength);
		}
	}
}
