/*
 * Builds the stat rows for a vehicle part. Engines get four gauges plus a rope-effect text row,
 * energy sources get fuel and weight gauges, and any other part shows only baseText in an enlarged
 * body label. Gauge maxima come from the VehicleEditorPanel found in the scene, so one must exist
 * when CreateInfos runs. Row colors are taken in order from gaugeColors through the
 * currentPosition cursor.
 */
using UnityEngine;
using System.Collections.Generic;

public class PartInfoPopup : Popup
{
	public PartInfoElement partInfoPrefab;
	public UIGrid rootParts;
	public List<Color> gaugeColors;
	public UIFont biggerSizeFont;
	public float scaleUpFontRatio = 2;

	VehicleEditorPanel vehicleEditorPanel;
	int currentPosition = 0;
	
	public void CreateInfos(BaseVehiclePart in_part, string baseText)
	{
		// Resetting the color cursor makes each call start again from the first gauge color.
		currentPosition = 0;
		vehicleEditorPanel = FindObjectOfType(typeof(VehicleEditorPanel)) as VehicleEditorPanel;
		Engine engine = in_part as Engine;
		EnergySource energy = in_part as EnergySource;
		if (engine != null) {
			CreatePartInfoElement(Localization.instance.Get("Energy_Consumption"), GetNextColor(), engine.consumptionPerSecond, vehicleEditorPanel.maxEngineEnergyConsumption);
			CreatePartInfoElement(Localization.instance.Get("Weight"), GetNextColor(), engine.massOrDensity, vehicleEditorPanel.maxEngineMass);
			CreatePartInfoElement(Localization.instance.Get("Speed"), GetNextColor(), engine.maxSpeed, vehicleEditorPanel.maxEngineSpeed);
			CreatePartInfoElement(Localization.instance.Get("Max_Force"), GetNextColor(), engine.maxForce, vehicleEditorPanel.maxEngineForce);
			string ropeEffectText = Localization.instance.Get(engine.ropeEffect.ToString());
			CreatePartInfoElement(Localization.instance.Get("Rope_Effect"), GetNextColor(), -1, 100, ropeEffectText);
			
			bodyTextLabel.gameObject.SetActive(false);
		}
		else if (energy != null) {
			CreatePartInfoElement(Localization.instance.Get("Fuel"), GetNextColor(), energy.initialEnergy, vehicleEditorPanel.maxEnergyAmount);
			CreatePartInfoElement(Localization.instance.Get("Weight"), GetNextColor(), energy.massOrDensity, vehicleEditorPanel.maxEnergyMass);
			
			bodyTextLabel.gameObject.SetActive(false);
		}
		else {
			bodyTextLabel.font = biggerSizeFont;
			bodyTextLabel.text = baseText;
			// This multiplies the existing scale, so each pass through this branch compounds it:
			// with a ratio of 2, a scale of 1 becomes 2 and then 4.
			bodyTextLabel.transform.localScale = bodyTextLabel.transform.localScale*scaleUpFontRatio;
		}
	}
	
	Color GetNextColor()
	{
		Color color = Color.white;
		// Once the list runs out, rows fall back to white; with three colors, for example, the
		// fourth and fifth engine rows are white.
		if (currentPosition < gaugeColors.Count) {
			color = gaugeColors[currentPosition];
		}
		
		currentPosition += 1;
		return color;
	}
	
	void CreatePartInfoElement(string title, Color color, float level = -1, float maxLevel = 100, string additionalText = "")
	{
		PartInfoElement partInfo = Instantiate(partInfoPrefab) as PartInfoElement;
		// Reparenting keeps the world transform, so the prefab's local scale and a zero local
		// position are restored under the grid.
		partInfo.transform.parent = rootParts.transform;
		partInfo.transform.localScale = partInfoPrefab.transform.localScale;
		partInfo.transform.localPosition = Vector3.zero;
		partInfo.Setup(title, color, level, maxLevel, additionalText);
	}
}
