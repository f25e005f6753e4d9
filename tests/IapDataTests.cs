/*
 * Checks the shop manager's data rules on a freshly loaded scene: the config values and product
 * list loaded at start, encrypted gem storage and its events, gem cost per round, score bonus,
 * hourly reward, theme expiry, product validation, text formatting, EncryptedData round trips and
 * CSV mapping. Tests share PlayerPrefs and the static product list, so most begin with
 * Scene.LoadFirstRun, and parallel runs are disabled for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using IapExtension;
using Octopus.Common;
using UnityEngine;
using Xunit;

public class IapDataTests
{
    [Fact]
    public void StartLoadsConfigAndProductsAndStoresStartingGemsAndRewardTimestamp()
    {
        var manager = Scene.LoadFirstRun();

        // The expected values are StartingGem 100, GemsPerRound 10, ScoresForBonus 100,
        // GemsPerBonus 5 and ThemeProlongDays 30.
        Assert.Equal(new[] { 100, 10, 100, 5, 30 }, new[] { manager.StartingGem, manager.GemsPerRound, manager.ScoresForBonus, manager.GemsPerBonus, manager.ThemeProlongDays });
        var products = Scene.Products();
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7 }, products.Select(p => p.Index));
        Assert.Equal(new[] { "gem1", "gem2", "gem3", "gem4", "gem6", "theme1", "theme2" }, products.Select(p => p.ProductIcon));
        Assert.Equal(new[] { "10", "50", "120", "300", "800", "theme1", "theme2" }, products.Select(p => p.Tag));
        Assert.Equal(2, products.Count(p => p.ProductType == ProductType.Theme));
        // Product 1 is the only product that cannot be bought again.
        Assert.Equal(new[] { 1 }, products.Where(p => !p.IsRepeated).Select(p => p.Index));
        Assert.Equal(100, manager.GetGem());
        // A first run must store a reward timestamp, since the hourly reward is measured from it.
        Assert.NotEmpty(PlayerPrefs.GetString("IAP_EXT_REWARD_TIEMSTAMP"));
    }

    [Fact]
    public void GemsAreKeptEncryptedAcrossRunsAndReported()
    {
        var manager = Scene.LoadFirstRun();
        var changes = new List<(int, int)>();
        manager.OnGemChangedEvent += (value, delta) => changes.Add((value, delta));

        manager.SetGem(42);
        Assert.Equal(50, manager.AddGem(8));

        // SetGem reports a delta of 0, while AddGem reports its delta of 8, giving 42 + 8 = 50.
        Assert.Equal(new[] { (42, 0), (50, 8) }, changes);
        // The stored text lacks the plain "50", so the count is kept encrypted, and a new load
        // still reads 50 back.
        Assert.DoesNotContain("50", PlayerPrefs.GetString("IAP_EXT_GEM"));
        Assert.Equal(50, GameScene.Load().GetGem());
    }

    [Fact]
    public void PlayTakesGemsPerRoundAndWhenShortShowsTheRewardTime()
    {
        var manager = Scene.LoadFirstRun();
        int insufficient = 0;
        manager.OnInsufficientGemEvent += () => insufficient++;
        // With 15 gems and 10 per round, the first play leaves 5 and the second fails, leaving
        // gems unchanged and raising the insufficient event once.
        manager.SetGem(15);

        Assert.True(manager.PlayOnce());
        Assert.False(manager.PlayOnce());

        Assert.Equal(5, manager.GetGem());
        Assert.Equal(1, insufficient);
        var popup = Scene.Popup<ALRENIXStd.MessagePopup>();
        Assert.True(popup.gameObject.activeInHierarchy);
        Assert.StartsWith("宝石不足请充值", popup.messageLabel.text);
        // The timestamp was stored at load, so the wait shown is just under an hour: 59 minutes
        // and some fifty-odd seconds.
        Assert.Contains("距离下次奖励还有:\n\n59分5", popup.messageLabel.text);
    }

    [Fact]
    public void ScoreBonusIsGivenWhenTheScoreReachesAMultiple()
    {
        var manager = Scene.LoadFirstRun();

        // With ScoresForBonus at 100, an update of 98 gives nothing, while 99 adds GemsPerBonus,
        // taking 100 to 105.
        manager.UpdateScore(98);
        Assert.Equal(100, manager.GetGem());
        manager.UpdateScore(99);
        Assert.Equal(105, manager.GetGem());
    }

    [Fact]
    public void HourlyRewardIsGivenOnlyWhenTheTimestampIsOverAnHourOld()
    {
        PlayerPrefs.DeleteAll();
        // A timestamp 61 minutes old makes the load add a reward of 50 to the 100 starting gems.
        PlayerPrefs.SetString("IAP_EXT_REWARD_TIEMSTAMP", new EncryptedData<DateTime>(DateTime.Now.AddMinutes(-61)).EncryptedValue);
        var manager = GameScene.Load();
        Assert.Equal(150, manager.GetGem());

        // At 59 minutes the timestamp is under an hour old, so UpdateReward adds nothing.
        PlayerPrefs.SetString("IAP_EXT_REWARD_TIEMSTAMP", new EncryptedData<DateTime>(DateTime.Now.AddMinutes(-59)).EncryptedValue);
        manager.UpdateReward();
        Assert.Equal(150, manager.GetGem());
    }

    [Fact]
    public void ThemesAreSetAndProlongedFromNowOrFromTheLaterExpiry()
    {
        var manager = Scene.LoadFirstRun();
        var changes = new List<string>();
        manager.OnThemeChangedEvent += changes.Add;

        // Every set and prolong raises the event with the theme's name, five in all.
        manager.SetThemeName("theme2");
        // Prolonging theme1 twice counts from its later expiry, giving 30 + 30 = 60 days.
        manager.ProlongThemeExpireDate("theme1");
        manager.ProlongThemeExpireDate("theme1");
        // Because theme2 expired 5 days ago, prolonging it counts from now and gives 30 days, not
        // 25.
        manager.SetThemeExpireDate("theme2", DateTime.Now.AddDays(-5));
        manager.ProlongThemeExpireDate("theme2");

        Assert.Equal("theme2", manager.GetThemeName());
        Assert.Equal(new[] { "theme2", "theme1", "theme1", "theme2", "theme2" }, changes);
        Assert.InRange((manager.GetExpireDateForTheme("theme1") - DateTime.Now).TotalDays, 59.99, 60);
        Assert.InRange((manager.GetExpireDateForTheme("theme2") - DateTime.Now).TotalDays, 29.99, 30);
    }

    /// <summary>
    /// The cases are index 0 with an otherwise usual name, then index 1 with a blank name, a count
    /// in Chinese numerals instead of digits, and a name with no count at all.
    /// </summary>
    [Theory]
    [InlineData(0, "10个宝石")]
    [InlineData(1, " \t")]
    [InlineData(1, "十个宝石")]
    [InlineData(1, "宝石礼包")]
    public void ProductsThatBreakARuleAreRejected(int index, string name)
    {
        var manager = Scene.LoadFirstRun();
        // The validator is private, so it is reached by reflection.
        var process = typeof(ShopChargeManager).GetMethod("ProcessShopChargeData", BindingFlags.NonPublic | BindingFlags.Instance);

        Assert.False((bool)process.Invoke(manager, new object[] { new ShopChargeData { Index = index, ProductName = name, ProductCost = 2 } }));
    }

    [Fact]
    public void TimeSpansAndPricesAreFormatted()
    {
        // Leading zero units are dropped, but zero units after the first shown unit are kept, as
        // in 0 hours and 2 hours 0 minutes 0 seconds.
        Assert.Equal("1天0小时5分3秒", ShopChargeManager.GetTimeSpanString(new TimeSpan(1, 0, 5, 3)));
        Assert.Equal("2小时0分0秒", ShopChargeManager.GetTimeSpanString(TimeSpan.FromHours(2)));
        Assert.Equal("45秒", ShopChargeManager.GetTimeSpanString(TimeSpan.FromSeconds(45)));
        // Prices get the yuan sign and two decimals.
        Assert.Equal("￥19.90", ShopChargeManager.GetRmbString(19.9f));
    }

    [Fact]
    public void EncryptedDataGivesDefaultWhenEmptyAndRoundTrips()
    {
        // An empty stored string yields the type's default, and the parameterless constructor
        // yields null for a string.
        Assert.Equal(0, new EncryptedData<int>(string.Empty, false).Value);
        Assert.Null(new EncryptedData<string>().Value);

        // A local time with milliseconds must round-trip exactly, and its stored text must not
        // show the year.
        var date = new DateTime(2026, 12, 18, 10, 30, 15, 123, DateTimeKind.Local);
        var stored = new EncryptedData<DateTime>(date).EncryptedValue;
        Assert.DoesNotContain("2026", stored);
        Assert.Equal(date, new EncryptedData<DateTime>(stored, false).Value);
        Assert.Equal("主题星空", new EncryptedData<string>(new EncryptedData<string>("主题星空").EncryptedValue, false).Value);
    }

    [Fact]
    public void CsvRowsAreMappedThroughTheHeaderMapWithinTheirBounds()
    {
        // The text has a title row, a header row at index 1, one row before the data, three data
        // rows and a footer; the "Unmapped" column has no entry in the map.
        var csv = "title\r\nIndex,Name,Cost,Unmapped\r\nskipped\r\n1,a,2.5,x\r\n2,b,3,x\r\n3,c,4,x\r\nfooter\r\n";
        var map = new Dictionary<string, string> { { "Index", "Index" }, { "Name", "ProductName" }, { "Cost", "ProductCost" } };

        // These bounds keep exactly the three data rows, and each mapped header fills the named
        // field, with Cost parsed as a float such as 2.5.
        var rows = SimpleCSVFileParser.ToObject<ShopChargeData>(csv, headerRow: 1, startRow: 1, endRow: 2, endColumn: -1, maxNumRows: -1, headerMap: map);
        Assert.Equal(new[] { (1, "a", 2.5f), (2, "b", 3f), (3, "c", 4f) }, rows.Select(r => (r.Index, r.ProductName, r.ProductCost)));

        // endColumn 1 keeps only the first two columns, so Cost stays 0, and maxNumRows 2 stops
        // after two rows; -1 in the first call set neither limit.
        rows = SimpleCSVFileParser.ToObject<ShopChargeData>(csv, headerRow: 1, startRow: 1, endRow: 2, endColumn: 1, maxNumRows: 2, headerMap: map);
        Assert.Equal(new[] { (1, "a", 0f), (2, "b", 0f) }, rows.Select(r => (r.Index, r.ProductName, r.ProductCost)));
    }
}
