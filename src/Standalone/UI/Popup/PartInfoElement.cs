/*
 * One row of part stats, shown either as a colored gauge filled to level/levelMax or as a plain
 * text line when no level is given.
 */
using UnityEngine;

public class PartInfoElement : MonoBehaviour
{
	public UILabel titleLabel;
	public UISlider levelSlider;
	public UILabel additionalTextLabel;
	public UILabel valueLabel;
	
	public void Setup(string title, Color color, float level = -1, float levelMax = 100, string additionalText = "")
	{
		titleLabel.text = title;
		// A level of -1 (the default) selects text mode; for example, level 50 with levelMax 200
		// fills the slider to 0.25.
		if (level > -1) {
			levelSlider.gameObject.SetActive(true);
			additionalTextLabel.gameObject.SetActive(false);
			levelSlider.sliderValue = level/levelMax;
			levelSlider.foreground.GetComponent<UIWidget>().color = color;
			if (valueLabel != null) {
				valueLabel.text = level.ToString();
			}
		}
		else {
			levelSlider.gameObject.SetActive(false);
			additionalTextLabel.gameObject.SetActive(true);
			additionalTextLabel.text = additionalText;
			if (valueLabel != null) {
				valueLabel.gameObject.SetActive(false);
			}
		}
	}
}
