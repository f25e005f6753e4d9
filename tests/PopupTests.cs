/*
 * Checks the popups the shop manager drives: shop cells built per product and removed on close,
 * buying through MM billing answers, a superseded manager ignoring answers, the escape exit dialog
 * and the message popup. Cells collects only active cells under the shop popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRENIXStd;
using IapExtension;
using Octopus.Android.MMarket;
using UnityEngine;
using Xunit;

public class PopupTests
{
    private static ShopChargePopupCell[] Cells() =>
        Scene.Popup<ShopChargePopup>().gameObject.GetComponentsInChildren<ShopChargePopupCell>(false);

    [Fact]
    public void ShopShowsACellAProductAndClearsThemWhenClosed()
    {
        var manager = Scene.LoadFirstRun();
        // An expiry 2 days 3 hours away is shown as 3 days remaining.
        manager.SetThemeExpireDate("theme1", DateTime.Now.AddDays(2).AddHours(3));

        manager.ShowShopChargePopup();

        var cells = Cells();
        Assert.Equal(7, cells.Length);
        Assert.Equal(("10个宝石", "￥0.00", "gem1"), (cells[0].productName.text, cells[0].productCost.text, cells[0].productIcon.mainTexture.name));
        Assert.True(cells[0].countLimit.gameObject.activeSelf && cells[0].noLimit.gameObject.activeSelf && cells[0].buyButton.enabled);
        // Cell 1 shows neither a count limit nor a day limit, while cell 0 shows both its count
        // limit and the no-limit mark.
        Assert.False(cells[0].soldOut.gameObject.activeSelf || cells[1].countLimit.gameObject.activeSelf || cells[1].dayLimit.gameObject.activeSelf);
        Assert.Equal("剩余3天", cells[5].dayLimit.text);
        // Theme2 has no expiry set here, so its day limit is hidden.
        Assert.False(cells[6].dayLimit.gameObject.activeSelf);

        manager.HideShopChargePopup();

        Assert.False(Scene.Popup<ShopChargePopup>().gameObject.activeSelf);
        // After hiding, no active cells remain, and reopening builds all seven again.
        Assert.Empty(Cells());
        manager.ShowShopChargePopup();
        Assert.Equal(7, Cells().Length);
    }

    [Fact]
    public void BuyingRedeemsOnlyAPaidAnswerAndUpdatesTheOpenShop()
    {
        var manager = Scene.LoadFirstRun();
        int bought = 0;
        manager.OnProductBoughtEvent += () => bought++;
        manager.ShowShopChargePopup();
        EngineHost.RunFrame();

        var answers = new List<(bool, string)>();
        Action<bool, string> record = (paid, payCode) => answers.Add((paid, payCode));
        // The handler is attached only for the click, to see the unpaid answer the click produces,
        // which must add no gems and count no purchase.
        MMarketAndroid.Instance.OnBillingFinishEvent += record;
        Program.Click(Cells()[1].buyButton);
        MMarketAndroid.Instance.OnBillingFinishEvent -= record;
        Assert.Equal(new[] { (false, "30000870000102") }, answers);
        Assert.Equal((100, 0), (manager.GetGem(), bought));

        // Paid answers add 60 gems (the 50 of product 2 and the 10 of product 1), buy theme1 for
        // 30 days, and raise the bought event three times.
        Scene.PaidAnswer("30000870000102");
        Scene.PaidAnswer("30000870000106");
        Scene.PaidAnswer("30000870000101");

        Assert.Equal((160, 3), (manager.GetGem(), bought));
        Assert.Equal("theme1", manager.GetThemeName());
        Assert.InRange((manager.GetExpireDateForTheme("theme1") - DateTime.Now).TotalDays, 29.99, 30);
        // Only the first two products were bought, once each.
        Assert.Equal(new[] { 1, 1, 0 }, Scene.Products().Select(p => p.BuyCount).Take(3));
        var free = Cells()[0];
        // The free product's single purchase is used up, so its cell shows sold out and its buy
        // button is disabled.
        Assert.True(free.soldOut.gameObject.activeSelf);
        Assert.False(free.countLimit.gameObject.activeSelf || free.buyButton.enabled);
        // The open shop reflects the new 30-day expiry without being reopened.
        Assert.Equal("剩余30天", Cells()[5].dayLimit.text);
    }

    [Fact]
    public void AManagerOfAnEarlierSceneRedeemsNothing()
    {
        Scene.LoadFirstRun();
        var manager = GameScene.Load();

        Scene.PaidAnswer("30000870000102");

        // 150 means the 50 gems of product 2 were added once, by the current manager, and not
        // again by the earlier one.
        Assert.Equal(150, manager.GetGem());
    }

    [Fact]
    public void EscapeShowsTheExitDialogNoHidesItYesQuits()
    {
        Scene.LoadFirstRun();
        var exit = Scene.Popup<ExitPopup>();
        bool quit = false;
        Action onQuit = () => quit = true;
        Application.quitting += onQuit;

        // The key press takes effect only when a frame runs.
        EngineHost.PressKey(KeyCode.Escape);
        EngineHost.RunFrame();
        Assert.True(exit.gameObject.activeSelf);
        Program.Click(exit.noButton);
        // "No" hides the dialog without quitting, which Application.quitting would have reported.
        Assert.False(exit.gameObject.activeSelf || quit);

        EngineHost.PressKey(KeyCode.Escape);
        EngineHost.RunFrame();
        Program.Click(exit.yesButton);
        Application.quitting -= onQuit;
        Assert.True(quit);
    }

    [Fact]
    public void AboutAndMessagesShowInTheMessagePopup()
    {
        var manager = Scene.LoadFirstRun();
        var popup = Scene.Popup<MessagePopup>();

        // About shows the text given to SetAboutText, and a later message replaces the same label.
        manager.SetAboutText("版本 1.0");
        manager.About();
        Assert.Equal("版本 1.0", popup.messageLabel.text);
        manager.ShowMessagePopup("你好");
        Assert.Equal("你好", popup.messageLabel.text);
        manager.HideMessagePopup();
        Assert.False(popup.gameObject.activeSelf);
    }
}
