/*
 * Serializable record naming a vehicle part, with its requirement and an inspector-hidden parent
 * object.
 */
using System;
using UnityEngine;

[Serializable]
public class VehiclePartType
{
   public string name;
   public PartRequirement requirement;
   [HideInInspector] public GameObject parent;
}
