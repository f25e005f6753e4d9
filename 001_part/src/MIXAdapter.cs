using UnityEngine;

/// <summary>
/// Every method is empty, so no ad is ever loaded or shown.
/// </summary>
public class MIXAdapter
{
	public static void InitMIX(string config)
	{

	}
	
	public static void ShowMIX(string adConfigID)
	{

	}


	public static void PreloadMIX(string adConfigID)
	{

	}
	
	public static void DismissMIX()
	{

	}

};
