using UnityEngine;

// Energy sources hold the energy for various parts (such as the engine).
// Note: This part is not scalable.
public class EnergySource : BaseVehiclePart
{
	public float initialEnergy;
	
	public override string GetCategoryName()
	{
		return "Energy";
	}
	
	public override bool MoveFromGrab(Vector3 in_newPosition)
	{
		bool retVal = base.MoveFromGrab(in_newPosition);

		// If the base move succeeded, align to the part we sit on; otherwise stand upright.
		if(retVal == true)
		{
			RotateOnConnectedPart(myTransform.up);
		}
		else
		{
			OrientTowards(Vector2.up);
		}
		
		return retVal;
	}

    public override bool IsValid()
    {
        // are we touching an editor limit? not valid
		if(touchingEditorLimit == true)
		{
			return false;
		}
				
        if(partWasDestroyed == true)
        {
            return false;
        }

        if(HasParent() == false)
        {
            return false;
        }
		if(HasValidParentRatio() == false)
		{
			return false;
		}
        // When the only overlap is the grabbed part and that part is itself invalid, the overlap
        // is disregarded. This early return also skips the parent chassis length check below.
        if(touchesOverlapping.Count == 1 && touchesOverlapping[0] == vehicle.editor.grabbedPart && vehicle.editor.grabbedPart.IsValid() == false)
        {
            return true;
        }			
        // Null entries and wheels are skipped. Any other overlap that is not a chassis makes this
        // part invalid.
        foreach(BaseVehiclePart part in touchesOverlapping)
        {
            if (part == null)
                continue;
            
            if (part is Wheel)
                continue;
            
            ChassisPart chassis = part as ChassisPart;
        
            if (chassis == null)
            {
                return false;
            }
            
            // we are a child of this chassis her, must not really be overlapping it
            if (IsChildOf(chassis))
                continue;
            if (!chassis.SharesSameConnectors(parentConnection.parentPart))
            {
                return false;
            }
        }
		
		// The `as` result is tested through Unity's object-to-bool conversion, so this is true
		// only for a live chassis parent. A parent shorter than MinLength invalidates the part.
		if (parentConnection != null && parentConnection.parentPart as ChassisPart) 
		{
			ChassisPart parentChassis = parentConnection.parentPart as ChassisPart;
			if(parentChassis != null && parentChassis.Length() < ChassisPart.MinLength)
			{
				return false;
			}
		}
		
        return true;        
    }
}
