/// <summary>
/// Four counted user stats for invites and wall posts, numbered from 0.
/// </summary>
public enum UserStat
{
	FacebookInvitesSent,
	FacebookWallPosts,
	SMSInvitesSent,
	EmailInvitesSent
}
