using UnityEngine;

/// <summary>
/// Cmgc adapter.
/// </summary>
public class CMGCAdapter
{
	/// <summary>
	/// Init the specified fidConfig.
	/// </summary>
	/// <param name="fidConfig">Fid config.</param>
	public static void Init(string fidConfig)
	{

	}

	public static void InitCMGC()
	{

	}

	/// <summary>
	/// Empty body: no dialog, purchase or callback ever happens here.
	/// </summary>
	public static void DoBillingWithUI(string pCode, bool pReadSMS, string callBackInfo)
	{

	}

	/// <summary>
	/// The orientation value is ignored.
	/// </summary>
	public static void SetDialogOrientationMask(int orient)
	{
	
	}
};
