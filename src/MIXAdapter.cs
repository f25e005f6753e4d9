/*
 * Passes each static call, with any string argument, to the same-named static Java method through
 * Unity's Android bridge.
 */
using UnityEngine;

/// <summary>
/// Hands each call on to the ad plugin.
/// </summary>
public class MIXAdapter
{
	/// <summary>
	/// Created once, when the class is first used, and shared by every call.
	/// </summary>
	private static readonly AndroidJavaClass _plugin = new AndroidJavaClass("MIXAdapter");

	public static void InitMIX(string config)
	{
		_plugin.CallStatic("InitMIX", config);
	}
	
	public static void ShowMIX(string adConfigID)
	{
		_plugin.CallStatic("ShowMIX", adConfigID);
	}


	public static void PreloadMIX(string adConfigID)
	{
		_plugin.CallStatic("PreloadMIX", adConfigID);
	}
	
	public static void DismissMIX()
	{
		_plugin.CallStatic("DismissMIX");
	}

};
