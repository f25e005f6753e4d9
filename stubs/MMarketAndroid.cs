// Stand-in for the MM billing plugin of the Android build, which is not here: no purchase is ever
// paid. Order answers at once with the failed result for its pay code.
using System;
using UnityEngine;

namespace Octopus.Android.MMarket
{
    public class MMarketAndroid
    {
        public static readonly MMarketAndroid Instance = new MMarketAndroid();

        public event Action<bool, string> OnBillingFinishEvent;

        public void Order(string payCode)
        {
            Debug.Log("MMarketAndroid: no MM billing here, order " + payCode + " is not paid.");
            OnBillingFinishEvent?.Invoke(false, payCode);
        }
    }
}
