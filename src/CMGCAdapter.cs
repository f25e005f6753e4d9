using UnityEngine;

/// <summary>
/// Cmgc adapter.
/// </summary>
public class CMGCAdapter
{
	private static readonly AndroidJavaClass _plugin = new AndroidJavaClass("CMGCAdapter");

	/// <summary>
	/// Init the specified fidConfig.
	/// </summary>
	/// <param name="fidConfig">Fid config.</param>
	public static void Init(string fidConfig)
	{
		_plugin.CallStatic("Init", fidConfig);
	}

	public static void InitCMGC()
	{
		_plugin.CallStatic("InitCMGC");
	}

	/// <summary>
	/// Opens the plugin's billing dialog for the pay code.
	/// </summary>
	public static void DoBillingWithUI(string pCode, bool pReadSMS, string callBackInfo)
	{
		_plugin.CallStatic("DoBillingWithUI", pCode, pReadSMS, callBackInfo);
	}

	/// <summary>
	/// Hands the orientation of the billing dialog on to the plugin.
	/// </summary>
	public static void SetDialogOrientationMask(int orient)
	{
		_plugin.CallStatic("SetDialogOrientationMask", orient);
	}
};
