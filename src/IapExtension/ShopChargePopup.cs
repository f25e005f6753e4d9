/*
 * Shows the purchasable products in a UITableEx and keeps that table current. ShopChargeManager
 * fills it once through Configure; the popup refreshes the table when it finishes showing and
 * after each purchase through OnProductBoughtEvent, and clears its cells when hidden.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ALRENIXStd;

namespace IapExtension
{
    public class ShopChargePopup : PopupBase
    {
        public UITableEx productTableEx;

        private void Start()
        {
            // Subscribed in Start, so a purchase made before the popup first starts does not
            // refresh it here; showing the popup refreshes it anyway.
            Singleton<ShopChargeManager>.singleton.OnProductBoughtEvent += HandleOnProductBoughtEvent;
        }

        private void OnDestroy()
        {
            // The manager singleton may already be gone during teardown, hence the check.
            if (Singleton<ShopChargeManager>.singleton != null)
            {
                Singleton<ShopChargeManager>.singleton.OnProductBoughtEvent -= HandleOnProductBoughtEvent;
            }
        }

        /// <summary>
        /// A null or empty list is ignored and leaves the table as it was; the products are copied
        /// into an object list for the table.
        /// </summary>
        public void Configure(List<ShopChargeData> products)
        {
            if (products == null || products.Count == 0) return;

            var items = new List<System.Object>();

            foreach (var product in products)
            {
                items.Add(product);
            }

            productTableEx.Configure(items);
        }

        public void UpdateUI()
        {
            productTableEx.UpdateTable();
        }

        /// <summary>
        /// Refreshes before resetting the scroll, so purchase counts that changed while the popup
        /// was hidden are shown.
        /// </summary>
        protected override void OnPopupFinishedShowing()
        {
            this.UpdateUI();

            productTableEx.ResetScroll();
        }

        protected override void OnPopupFinishedHiding()
        {
            productTableEx.ClearCells();
        }

        private void HandleOnProductBoughtEvent()
        {
            this.UpdateUI();
        }
    }
}
