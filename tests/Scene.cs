using System;
using System.Collections.Generic;
using System.Reflection;
using ALRENIXStd;
using IapExtension;
using Octopus.Android.MMarket;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The example's scene on a first run, and what the tests reach that the game keeps to itself.
static class Scene
{
    public static ShopChargeManager LoadFirstRun()
    {
        PlayerPrefs.DeleteAll();
        return GameScene.Load();
    }

    public static T Popup<T>() where T : PopupBase => Singleton<PopupManager>.singleton.GetPopup<T>(true);

    public static List<ShopChargeData> Products() =>
        (List<ShopChargeData>)typeof(ShopChargeManager).GetField("_shopChargeDatas", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    // MM billing answering paid: only a test does that.
    public static void PaidAnswer(string payCode)
    {
        var handlers = (Action<bool, string>)typeof(MMarketAndroid).GetField("OnBillingFinishEvent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(MMarketAndroid.Instance);
        handlers(true, payCode);
    }
}
