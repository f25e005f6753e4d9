/*
 * Fills one shop table cell's NGUI labels, icon and buy button from a ShopChargeData record passed
 * to Configure, and keeps that record so CellButtonClick can hand it to ShopChargeManager.
 * Configure must run before a click is handled. Each widget is optional, and null ones are
 * skipped.
 */
using System;
using UnityEngine;

namespace IapExtension
{
	public class ShopChargePopupCell : UITableCellEx
	{
		public UILabel productName;
		public UILabel buyRate;
		public UILabel productCost;
		public UILabel oldPrice;
		public UILabel countLimit;
		public UILabel noLimit;
		public UILabel soldOut;
		public UILabel dayLimit;
		public UITexture productIcon;
		public UIButton buyButton;
		private ShopChargeData productData;

		// Use this for initialization
		void Start()
		{
		}


		void Update()
		{
		}

		public override void Configure(object data)
		{
			// The cast throws if data is not a ShopChargeData.
			productData = (ShopChargeData)data;
			//配置商品名称
			if (productName != null)
				productName.text = productData.ProductName;
			//配置当前价格
			if (productCost != null)
				productCost.text = ShopChargeManager.GetRmbString(productData.ProductCost);
			//配置商品图片
			if (productIcon != null && !string.IsNullOrEmpty(productData.ProductIcon))
				productIcon.mainTexture = Resources.Load<Texture2D>(Constants.SHOP_CHARGE_TYPE_ICON_PATH + productData.ProductIcon);
            //配置主题剩余可用天数
            if (dayLimit != null)
	        {
	            // Only themes show remaining days. Other types hide the label explicitly, so text
	            // from an earlier Configure call on this cell does not linger.
	            if (productData.ProductType == ProductType.Theme)
	            {
	                var expireDate = ShopChargeManager.singleton.GetExpireDateForTheme(productData.Tag);
	                var timeLeft = expireDate - DateTime.Now;
	                // A partial day counts as a whole one, so 2.5 days left shows 3. Expired or
	                // zero time gives 0, which hides the label.
	                var leftDays = timeLeft.Ticks > 0 ? timeLeft.Days + 1 : 0;
	                if (leftDays > 0)
	                {
	                    NGUITools.SetActive(dayLimit.gameObject, true);
	                    dayLimit.text = string.Format("剩余{0}天", leftDays);
	                }
	                else
	                {
	                    NGUITools.SetActive(dayLimit.gameObject, false);
	                }
	            }
	            else
	            {
	                NGUITools.SetActive(dayLimit.gameObject, false);
                }
	            
	        }
			//购物满足条件时不显示限购数字和无限购
            if (!productData.IsRepeated)
            {
                // For non-repeatable products, BuyCount 0 shows the limit labels and enables
                // buying. Any purchase shows sold-out and disables the button.
                var limitState = productData.BuyCount == 0;
                if (countLimit != null)
                    NGUITools.SetActive(countLimit.gameObject, limitState);
                if (noLimit != null)
                    NGUITools.SetActive(noLimit.gameObject, limitState);
                if (soldOut != null)
                    NGUITools.SetActive(soldOut.gameObject, !limitState);
                if (buyButton != null)
                    buyButton.enabled = limitState;
            }
            else
	        {
	            // Repeatable products hide all three state labels and always keep the button
	            // enabled.
	            if (countLimit != null)
	                NGUITools.SetActive(countLimit.gameObject, false);
	            if (noLimit != null)
	                NGUITools.SetActive(noLimit.gameObject, false);
	            if (soldOut != null)
	                NGUITools.SetActive(soldOut.gameObject, false);
	            if (buyButton != null)
	                buyButton.enabled = true;
	        }
				
		}

		public void CellButtonClick()
		{
			// Sends the record from the most recent Configure call, or null if Configure never
			// ran.
			ShopChargeManager.singleton.BuyProduct(productData);
		}

	}
}
