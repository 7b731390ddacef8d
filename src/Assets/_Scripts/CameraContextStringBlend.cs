/*
 * Holds a text string with a color, an index, and start and end times for a blend-in and a
 * blend-out. The constructor sets only the string and the four times, so color stays black and
 * uniqueStringIndex stays 0 until assigned.
 */
using UnityEngine;

class CameraContextStringBlend
{
	public string	contextString;
	public Color	color = Color.black;
	public float	blendInStartTime;
	public float	blendInEndTime;
	public float	blendOutStartTime;
	public float	blendOutEndTime;
	public int		uniqueStringIndex;
	
	public CameraContextStringBlend( string in_contextString, float in_blendInStartTime, float in_blendInEndTime, float in_blendOutStartTime, float in_blendOutEndTime )
	{
		contextString = in_contextString;
		blendInStartTime = in_blendInStartTime;
		blendInEndTime = in_blendInEndTime;
		blendOutStartTime = in_blendOutStartTime;
		blendOutEndTime = in_blendOutEndTime;
	}
}
