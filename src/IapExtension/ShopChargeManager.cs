/*
 * Manages the game's gem currency, timed themes and in-app purchases, storing every value in
 * PlayerPrefs as EncryptedData strings. Awake subscribes to MMarketAndroid billing results, loads
 * the game settings and the product list from CSV resources, seeds the gem balance and starts an
 * hourly reward check that reschedules itself. BuyProduct sends a pay code to the market; a
 * successful billing result is matched back to a product and redeemed as gems or a theme
 * extension, and listeners are told through the four events. Popups are fetched from PopupManager
 * on first use and cached in static fields, and one shared lock serialises the preference
 * read-modify-write steps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Octopus.Android.MMarket;
using Octopus.Common;
using UnityEngine;
using ALRENIXStd;

namespace IapExtension
{
    /// <summary>
    /// Most state lives in static fields, so every instance shares the config, the product list,
    /// the cached popups and the lock.
    /// </summary>
    public class ShopChargeManager : Singleton<ShopChargeManager>
    {
        /// <summary>
        /// Raised with the new gem total and the change that produced it; SetGem reports a delta of
        /// 0.
        /// </summary>
        public delegate void OnGemChangedCallback(int value, int delta);

        public delegate void OnInsufficientGemCallback();

        public delegate void OnProductBoughtCallback();

        /// <summary>
        /// Receives a theme tag; fired both when the current theme is set and when a theme's expiry
        /// date is written.
        /// </summary>
        public delegate void OnThemeChangedCallback(string themeName);

        /// <summary>
        /// Filled by the matching Get...Popup method on first use and reused afterwards.
        /// </summary>
        private static ShopChargePopup _shopChargePopup;

        private static ExitPopup _exitPopup;

        private static MessagePopup _messagePopup;

        private const int _kDefaultGem = 0;

        private const int _kGemsPerRound = 0;

        private const int _kScoresForGemBonus = 1;

        private const int _kGemsPerBonus = 0;

        private const int _kThemeProlongDays = 0;

        private const int _kFreeProductCostThreshold = 1;

        /// <summary>
        /// Filtered and sorted products from LoadIapData; stays null if the CSV is missing or
        /// parsing throws, and the popup, the pay-code lookup and the reset all read it.
        /// </summary>
        private static List<ShopChargeData> _shopChargeDatas;

        /// <summary>
        /// First row of the settings CSV; every settings property reads through it, so they throw
        /// if LoadGameConfig did not set it.
        /// </summary>
        private static GameConfig _gameConfig;

        /// <summary>
        /// Text shown by ShowAbout; supplied from outside through SetAboutText.
        /// </summary>
        private static string _aboutText;

        /// <summary>
        /// Static lock around the read-modify-write of gem, theme and expiry preferences; C# locks
        /// are re-entrant, so GetGem may call SetGem while holding it.
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        /// This and the next three constants are the name suffixes that mark a product as a gem
        /// pack; the number in front of the suffix becomes the product's Tag.
        /// </summary>
        private const string _kGemString = "个宝石";

        private const string _kDiamondString = "颗钻石";

        private const string _kDiamondAltString = "个钻石";

        private const string _kGemAltString = "颗宝石";

        /// <summary>
        /// Prefix that marks a product name as a theme; it is tested only after all gem suffixes
        /// fail to match.
        /// </summary>
        private const string _kThemeString = "主题";

        /// <summary>
        /// Gem icons are named by level, from 1 up to _kGemIconLevelCount.
        /// </summary>
        private const string _kGemIconFormat = "gem{0}";

        private const string _kThemeIconFormat = "theme{0}";

        /// <summary>
        /// Theme tags double as the key part of each theme's expiry preference and as the stored
        /// current theme name.
        /// </summary>
        private const string _kThemeTagFormat = "theme{0}";

        private const int _kGemIconLevelCount = 6;

        /// <summary>
        /// Each preference value is an EncryptedData string; the format keys take a theme tag or a
        /// product Index.
        /// </summary>
        private const string _kGemPrefKey = "IAP_EXT_GEM";

        private const string _kThemePrefKey = "IAP_EXT_THEME";

        private const string _kThemeExpiredatePrefKeyFormat = "IAP_EXT_THEME_EXPIREDATE_{0}";

        private const string _kBuyCountPrefKeyFormat = "IAP_EXT_BUYCOUNT_{0}";

        private const string _kRewardTimestampPrefKey = "IAP_EXT_REWARD_TIEMSTAMP";

        /// <summary>
        /// Granted by UpdateReward each time more than _kRewardMinutes minutes have passed since
        /// the stored timestamp.
        /// </summary>
        private const int _kRewardGemAmount = 50;

        private const int _kRewardMinutes = 60;

        /// <summary>
        /// Polling period of UpdateReward, and also the threshold below which NotifyRemainingTime
        /// stops showing an exact countdown.
        /// </summary>
        private const float _kUpdateRewardIntervalInSeconds = 10.0f;

        private OnGemChangedCallback _onGemChangedCallback;

        /// <summary>
        /// The events use explicit add/remove accessors over private delegate fields, which the
        /// On... raiser methods invoke.
        /// </summary>
        public event OnGemChangedCallback OnGemChangedEvent
        {
            add
            {
                this._onGemChangedCallback += value;
            }

            remove
            {
                this._onGemChangedCallback -= value;
            }
        }

        private OnThemeChangedCallback _onThemeChangedCallback;

        public event OnThemeChangedCallback OnThemeChangedEvent
        {
            add
            {
                this._onThemeChangedCallback += value;
            }

            remove
            {
                this._onThemeChangedCallback -= value;
            }
        }

        private OnInsufficientGemCallback _onInsufficientGemCallback;

        public event OnInsufficientGemCallback OnInsufficientGemEvent
        {
            add
            {
                this._onInsufficientGemCallback += value;
            }

            remove
            {
                this._onInsufficientGemCallback -= value;
            }
        }

        private OnProductBoughtCallback _onProductBoughtCallback;

        public event OnProductBoughtCallback OnProductBoughtEvent
        {
            add
            {
                this._onProductBoughtCallback += value;
            }

            remove
            {
                this._onProductBoughtCallback -= value;
            }
        }

        /// <summary>
        /// Settings are read from _gameConfig on every access rather than cached.
        /// </summary>
        public int StartingGem
        {
            get
            {
                return _gameConfig.StartingGem;
            }
        }

        public int GemsPerRound
        {
            get
            {
                return _gameConfig.GemsPerRound;
            }
        }

        public int ScoresForBonus
        {
            get
            {
                return _gameConfig.ScoresForBonus;
            }
        }

        public int GemsPerBonus
        {
            get
            {
                return _gameConfig.GemsPerBonus;
            }
        }

        public int ThemeProlongDays
        {
            get
            {
                return _gameConfig.ThemeProlongDays;
            }
        }

        /// <summary>
        /// Order matters: the config must be loaded before GetGem can seed the balance from
        /// StartingGem, and UpdateReward starts the ten-second polling loop that then keeps itself
        /// alive through Invoke.
        /// </summary>
        private void Awake()
        {
            MMarketAndroid.Instance.OnBillingFinishEvent += this.HandleOnBillingFinishEvent;

            this.LoadGameConfig();

            this.LoadIapData();

            this.GetGem();

            this.UpdateReward();
        }

        private void Start()
        {
        }

        /// <summary>
        /// Escape, which Unity also raises for the Android back button, opens the exit confirmation
        /// instead of quitting; TrueExitGame does the actual quit.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyUp(KeyCode.Escape))
            {
                ExitGame();
            }
        }

        /// <summary>
        /// Detaches from the market singleton so it stops calling into a destroyed manager.
        /// </summary>
        void OnDestroy()
        {
            MMarketAndroid.Instance.OnBillingFinishEvent -= this.HandleOnBillingFinishEvent;
        }

        /// <summary>
        /// Formats the amount with two decimals, e.g. 6 gives ￥6.00 and 0.5 gives ￥0.50.
        /// </summary>
        public static string GetRmbString(float amount)
        {
            // 国际符号
            return "￥" + String.Format("{0:0.00}", amount);
        }

        /// <summary>
        /// Builds a countdown from the largest non-zero unit downwards: once days, hours or minutes
        /// appear, every smaller unit follows even when zero, and seconds always appear. For 1 day
        /// 0 h 5 min 3 s all four units are written; for 2 min 7 s only minutes and seconds; for 7
        /// s only seconds. Milliseconds are dropped.
        /// </summary>
        public static string GetTimeSpanString(TimeSpan span)
        {
            StringBuilder sb = new StringBuilder();

            bool hasData = false;

            if (span.Days > 0)
            {
                hasData = true;
                sb.Append(span.Days).Append("天");
            }

            if (hasData || span.Hours > 0)
            {
                hasData = true;
                sb.Append(span.Hours).Append("小时");
            }

            if (hasData || span.Minutes > 0)
            {
                hasData = true;
                sb.Append(span.Minutes).Append("分");
            }

            sb.Append(span.Seconds).Append("秒");

            return sb.ToString();
        }

        public void About()
        {
            ShowAbout();
        }

        public void ExitGame()
        {
            ShowExitPopup();
        }

        /// <summary>
        /// Charges one round. With enough gems, GemsPerRound is deducted through AddGem and true is
        /// returned; otherwise the reward countdown message is shown, OnInsufficientGemEvent fires
        /// and nothing is deducted. E.g. 3 gems with GemsPerRound 5 returns false.
        /// </summary>
        public bool PlayOnce()
        {
            if (GetGem() >= GemsPerRound)
            {
                AddGem(-GemsPerRound);
                return true;
            }
            else
            {
                this.NotifyRemainingTime();

                OnInsufficientGem ();
                return false;
            }
        }

        /// <summary>
        /// Grants GemsPerBonus when moving from score to score + 1 crosses a multiple of
        /// ScoresForBonus, so it expects one call per point. With ScoresForBonus 10, score 9 gives
        /// 10/10 = 1 &gt; 9/10 = 0 and pays out, while score 10 gives 11/10 = 1 &gt; 1, which is
        /// false. ScoresForBonus must be non-zero for the integer division.
        /// </summary>
        public void UpdateScore(int score)
        {
            int scoresForBonus = _gameConfig.ScoresForBonus;

            int newScore = score + 1;

            if (newScore / scoresForBonus > score / scoresForBonus)
            {
                AddGem(_gameConfig.GemsPerBonus);
            }
        }

        /// <summary>
        /// Hourly reward loop. The stored timestamp marks the start of the current hour; once more
        /// than _kRewardMinutes minutes have passed, _kRewardGemAmount gems are added and the
        /// timestamp resets to now, so a gap of several hours still pays a single reward. Each call
        /// reschedules itself through Invoke by method name, so renaming this method stops the
        /// loop.
        /// </summary>
        public void UpdateReward()
        {
            Debug.Log("ShopChargeManager: UpdateReward");

            string encryptedTimestamp = PlayerPrefs.GetString(_kRewardTimestampPrefKey, string.Empty);

            // On first run the hour starts from now and nothing is paid.
            if (string.IsNullOrEmpty(encryptedTimestamp))
            {
                // Early return

                EncryptedData<DateTime> dataOut = new EncryptedData<DateTime>(DateTime.Now);

                PlayerPrefs.SetString(_kRewardTimestampPrefKey, dataOut.EncryptedValue);

                base.Invoke("UpdateReward", _kUpdateRewardIntervalInSeconds);

                return;
            }

            EncryptedData<DateTime> dataIn = new EncryptedData<DateTime>(encryptedTimestamp, false);

            DateTime timestamp = dataIn.Value;

            // E.g. a timestamp saved 61 minutes ago pays out on this tick; one saved 59 minutes
            // ago waits for a later tick.
            if ((DateTime.Now - timestamp).TotalMinutes > _kRewardMinutes)
            {
                Debug.Log("ShopChargeManager: Time is due. Applying reward...");

                this.AddGem(_kRewardGemAmount);

                EncryptedData<DateTime> dataOut = new EncryptedData<DateTime>(DateTime.Now);

                PlayerPrefs.SetString(_kRewardTimestampPrefKey, dataOut.EncryptedValue);
            }

            base.Invoke("UpdateReward", _kUpdateRewardIntervalInSeconds);
        }

        /// <summary>
        /// Time left is the full reward period minus the time elapsed since the stored timestamp,
        /// e.g. a timestamp 45 minutes old gives 15 minutes; the result is negative when the reward
        /// is overdue but the next tick has not applied it yet.
        /// </summary>
        private TimeSpan GetRewardRemainingTime()
        {
            string encryptedTimestamp = PlayerPrefs.GetString(_kRewardTimestampPrefKey, string.Empty);

            EncryptedData<DateTime> dataIn = new EncryptedData<DateTime>(encryptedTimestamp, false);

            DateTime timestamp = dataIn.Value;

            return TimeSpan.FromMinutes(_kRewardMinutes) - (DateTime.Now - timestamp);
        }

        public void ShowShopChargePopup()
        {
            var popup = this.GetShopChargePopup();

            if (!NGUITools.GetActive(popup.gameObject))
            {
                NGUITools.SetActive(popup.gameObject, true, false);
            }
        }

        /// <summary>
        /// Closes through the popup's own Hide rather than by deactivating the object directly.
        /// </summary>
        public void HideShopChargePopup()
        {
            var popup = GetShopChargePopup();

            if (NGUITools.GetActive(popup.gameObject))
            {
                _shopChargePopup.Hide();
            }
        }
        public void SetAboutText(string aboutText)
        {
            _aboutText = aboutText;
        }
        public void ShowAbout()
        {
            this.ShowMessagePopup(_aboutText);
        }

        public void ShowExitPopup()
        {
            var popup = this.GetExitPopup();

            if (!NGUITools.GetActive(popup.gameObject))
            {
                NGUITools.SetActive(popup.gameObject, true, false);
            }
        }

        public void HideExitPopup()
        {
            var popup = GetExitPopup();

            if (NGUITools.GetActive(popup.gameObject))
            {
                popup.Hide();
            }
        }

        /// <summary>
        /// Shows the insufficient-gem message with the reward countdown. When 10 seconds or less
        /// remain, or the reward is overdue, a fixed text built from the polling interval replaces
        /// the countdown, since the next UpdateReward tick is at most that far away.
        /// </summary>
        public void NotifyRemainingTime()
        {
            TimeSpan remainingTime = GetRewardRemainingTime();

            string timeSpanString;

            if (remainingTime.TotalSeconds > _kUpdateRewardIntervalInSeconds)
            {
                timeSpanString = GetTimeSpanString(remainingTime);
            }
            else
            {
                timeSpanString = string.Format("不到{0}秒", _kUpdateRewardIntervalInSeconds);
            }

            string message = string.Format("宝石不足请充值\n\n每小时还有宝石奖励哦!\n\n距离下次奖励还有:\n\n{0}", timeSpanString);

            this.ShowMessagePopup(message);
        }

        /// <summary>
        /// An already open popup is switched off before being configured and switched on again, so
        /// a new message always goes through a fresh activation rather than replacing the text in
        /// place.
        /// </summary>
        public void ShowMessagePopup(string message)
        {
            var popup = this.GetMessagePopup();

            if (NGUITools.GetActive(popup.gameObject))
            {
                NGUITools.SetActive(popup.gameObject, false);
            }

            popup.Configure(message);
            NGUITools.SetActive(popup.gameObject, true, false);
        }

        public void HideMessagePopup()
        {
            var popup = GetMessagePopup();

            if (NGUITools.GetActive(popup.gameObject))
            {
                popup.Hide();
            }
        }

        /// <summary>
        /// Only starts the market order for the product's pay code; gems or themes are granted
        /// later in HandleOnBillingFinishEvent when a successful result comes back.
        /// </summary>
        public void BuyProduct(ShopChargeData productData)
        {
            MMarketAndroid.Instance.Order(productData.PayCode);
        }

        /// <summary>
        /// Reads the encrypted balance under the lock. When no value is stored yet, SetGem first
        /// writes StartingGem, which also raises OnGemChangedEvent with a delta of 0.
        /// </summary>
        public int GetGem()
        {
            lock (_locker)
            {
                string encryptedGem = PlayerPrefs.GetString(_kGemPrefKey, string.Empty);

                if (string.IsNullOrEmpty(encryptedGem))
                {
                    this.SetGem(StartingGem);
                }

                EncryptedData<int> dataIn = new EncryptedData<int>(encryptedGem, false);

                return dataIn.Value;
            }
        }

        /// <summary>
        /// Overwrites the balance and reports it with a delta of 0, since the previous value is
        /// never read.
        /// </summary>
        public void SetGem(int value)
        {
            lock (_locker)
            {
                EncryptedData<int> dataOut = new EncryptedData<int>();
                dataOut.Value = value;

                PlayerPrefs.SetString(_kGemPrefKey, dataOut.EncryptedValue);

                OnGemChanged(value, 0);
            }
        }

        /// <summary>
        /// Read-modify-write of the balance under the lock, so callers that use the lock cannot
        /// interleave their reads and writes; a negative amount spends gems. No lower bound is
        /// enforced here, which is why PlayOnce checks the balance first. E.g. 12 gems plus 5
        /// returns 17 and raises OnGemChangedEvent(17, 5).
        /// </summary>
        public int AddGem(int amount)
        {
            lock (_locker)
            {
                string encryptedGem = PlayerPrefs.GetString(_kGemPrefKey);

                EncryptedData<int> dataIn = new EncryptedData<int>(encryptedGem, false);

                int gem = dataIn.Value;

                gem += amount;

                dataIn.Value = gem;

                PlayerPrefs.SetString(_kGemPrefKey, dataIn.EncryptedValue);

                OnGemChanged(gem, amount);

                return gem;
            }
        }

        /// <summary>
        /// Returns the current theme tag written by SetThemeName.
        /// </summary>
        public string GetThemeName()
        {
            lock (_locker)
            {
                string encryptedTheme = PlayerPrefs.GetString(_kThemePrefKey);

                EncryptedData<string> dataIn = new EncryptedData<string>(encryptedTheme, false);

                return dataIn.Value;
            }
        }

        public void SetThemeName(string themeName)
        {
            lock (_locker)
            {
                EncryptedData<string> dataOut = new EncryptedData<string>();
                dataOut.Value = themeName;

                PlayerPrefs.SetString(_kThemePrefKey, dataOut.EncryptedValue);

                OnThemeChanged(themeName);
            }
        }

        /// <summary>
        /// Extends a theme by ThemeProlongDays from its current expiry, or from now if it has
        /// already lapsed, so remaining time is kept and lapsed time is not. With 7 days, an expiry
        /// 3 days ahead becomes 10 days ahead, and one that passed last week becomes 7 days from
        /// now.
        /// </summary>
        public void ProlongThemeExpireDate(string themeTag)
        {
            DateTime expireDate = this.GetExpireDateForTheme(themeTag);

            if (DateTime.Now > expireDate)
            {
                expireDate = DateTime.Now;
            }

            expireDate = expireDate.AddDays(ThemeProlongDays);

            SetThemeExpireDate(themeTag, expireDate);
        }

        /// <summary>
        /// Expiry dates are stored as DateTime.ToString text and read back with DateTime.Parse,
        /// both under the current culture. An empty decrypted value reads as now, which
        /// ProlongThemeExpireDate then treats as lapsed.
        /// </summary>
        public DateTime GetExpireDateForTheme(string tag)
        {
            lock (_locker)
            {
                string keyName = string.Format(_kThemeExpiredatePrefKeyFormat, tag);

                string encryptedExpireDate = PlayerPrefs.GetString(keyName);

                EncryptedData<string> dataIn = new EncryptedData<string>(encryptedExpireDate, false);

                string expireDateString = dataIn.Value;

                if (string.IsNullOrEmpty(expireDateString))
                {
                    return DateTime.Now;
                }

                return DateTime.Parse(expireDateString);
            }
        }

        /// <summary>
        /// Writes the expiry and raises OnThemeChangedEvent with the tag, so extending a theme also
        /// notifies theme listeners.
        /// </summary>
        public void SetThemeExpireDate(string tag, DateTime date)
        {
            lock (_locker)
            {
                string keyName = string.Format(_kThemeExpiredatePrefKeyFormat, tag);

                EncryptedData<string> dataOut = new EncryptedData<string>(date.ToString());

                PlayerPrefs.SetString(keyName, dataOut.EncryptedValue);

                OnThemeChanged(tag);
            }
        }

        /// <summary>
        /// Quits for real; ExitGame only opens the confirmation popup.
        /// </summary>
        public void TrueExitGame ()
        {
            Debug.LogWarning ("*******TrueExitGame*******");
            Application.Quit ();
        }

        /// <summary>
        /// Loads the settings CSV, mapping each header text to the GameConfig property named in the
        /// map and keeping the first parsed object. On a missing or empty asset, or on a parse
        /// exception, it only logs, and _gameConfig stays unset.
        /// </summary>
        private void LoadGameConfig()
        {
            TextAsset csv = Resources.Load<TextAsset>(Constants.GameConfigCsvPath);

            if (csv == null)
            {
                Debug.LogWarning("Could not load IAP data.");
                return;
            }

            if (string.IsNullOrEmpty(csv.text))
            {
                Debug.LogWarning("IAP data invalid.");
                return;
            }

            try
            {
                var headerMap = new Dictionary<string, string>
                                        {
                                            {"初始二级货币数量", "StartingGem"},
                                            {"每局消耗二级货币数量", "GemsPerRound"},
                                            {"每得多少分获得一次二级货币奖励", "ScoresForBonus"},
                                            {"每次奖励二级货币数量", "GemsPerBonus"},
                                            {"每次购买主题延长时间（天）", "ThemeProlongDays"}
                                        };

                GameConfig[] gameConfigs = SimpleCSVFileParser.ToObject<GameConfig>(csv.text, headerRow: 0, startRow: 0, endRow: 1, endColumn: -1, maxNumRows: -1, headerMap: headerMap);

                _gameConfig = gameConfigs[0];
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Loads the product CSV, maps its columns onto ShopChargeData properties, then validates,
        /// sorts and decorates the rows through ProcessShopChargeDatas. Any exception is logged and
        /// leaves _shopChargeDatas as it was.
        /// </summary>
        private void LoadIapData()
        {
            TextAsset csv = Resources.Load<TextAsset>(Constants.IapCsvPath);

            if (csv == null)
            {
                Debug.LogWarning("Could not load IAP data.");
                return;
            }

            if (string.IsNullOrEmpty(csv.text))
            {
                Debug.LogWarning("IAP data invalid.");
                return;
            }

            try
            {
                Dictionary<string, string> headerMap;
                ShopChargeData[] shopChargeDatas;

                headerMap = new Dictionary<string, string>
                    {
                        {"序号", "Index"},
                        {"计费代码", "PayCode"},
                        {"计费点名称", "ProductName"},
                        {"资费（元）", "ProductCost"}
                    };

                shopChargeDatas = SimpleCSVFileParser.ToObject<ShopChargeData>(csv.text, headerRow: 0, startRow: 0, endRow: 1, endColumn: -1, maxNumRows: -1, headerMap: headerMap);

                shopChargeDatas = this.ProcessShopChargeDatas(shopChargeDatas);

                _shopChargeDatas = new List<ShopChargeData>(shopChargeDatas);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Drops rows that fail ProcessShopChargeData, sorts the rest by Index ascending, counts
        /// the gems, then assigns icons and theme tags in that sorted order. Because sorting comes
        /// first, a theme's tag, and with it its stored expiry, follows the theme's position among
        /// themes in Index order.
        /// </summary>
        private ShopChargeData[] ProcessShopChargeDatas(ShopChargeData[] rawData)
        {
            var results = new List<ShopChargeData>();

            for (int i = 0; i < rawData.Length; i++)
            {
                ShopChargeData data = rawData[i];

                bool isOk = this.ProcessShopChargeData(data);

                if (isOk)
                {
                    results.Add(data);
                }
                else
                {
                    Debug.Log("Skipping ShopChargeData #" + i + " due to processing failure.");
                }
            }

            // Subtracting is a workable comparer here because every kept Index is at least 1, so
            // the difference cannot overflow.
            results.Sort((r1, r2) => r1.Index - r2.Index);

            int gemCount = 0;

            int themeCount = 0;

            // The gem count is needed before the second pass, which scales gem icons by it.
            for (int i = 0; i < results.Count; i++)
            {
                var product = results[i];

                switch (product.ProductType)
                {
                    case ProductType.Gem:
                        gemCount += 1;
                        break;

                    case ProductType.Theme:
                        themeCount += 1;
                        break;

                    default:
                    case ProductType.None:
                        throw new ArgumentOutOfRangeException ("ShopChargeData #" + product.Index + " has invalid ProductType: " + product.ProductType);
                }
            }

            int gemIndex = 0;

            int themeIndex = 0;

            for (int i = 0; i < results.Count; i++)
            {
                var product = results[i];

                switch (product.ProductType)
                {
                    case ProductType.Gem:

                        // Spreads gem packs over icon levels 1 to 6 by position: level = (gemIndex
                        // + 1) / gemCount * 6, truncated and at least 1. With 4 packs the levels
                        // are 1, 3, 4 and 6; the last pack always reaches level 6, and with more
                        // than 6 packs the early ones share level 1.
                        int iconTypeIndex = Math.Max(1, (int)((float)(gemIndex + 1) / gemCount * _kGemIconLevelCount));

                        product.ProductIcon = string.Format(_kGemIconFormat, iconTypeIndex);

                        gemIndex += 1;

                        break;

                    case ProductType.Theme:

                        // Themes are numbered from 1 in sorted order, e.g. the second theme gets
                        // icon and tag theme2.
                        product.ProductIcon = string.Format(_kThemeIconFormat, themeIndex + 1);

                        product.Tag = string.Format(_kThemeTagFormat, themeIndex + 1);

                        themeIndex += 1;

                        break;
                }
            }

            return results.ToArray();
        }

        /// <summary>
        /// Validates one row and fills its derived fields; returning false drops the row. Index
        /// must be at least 1 and the trimmed name non-empty. A name ending in one of the four gem
        /// suffixes becomes a Gem whose Tag is the number before the suffix, so 100 followed by a
        /// suffix gives Tag "100", and a missing or non-integer number rejects the row. A name
        /// starting with the theme prefix becomes a Theme, whose Tag is set later. Any other name,
        /// or any exception, drops the row.
        /// </summary>
        private bool ProcessShopChargeData(ShopChargeData data)
        {
            try
            {
                int index = data.Index;

                if (index < 1)
                {
                    Debug.Log("ProcessShopChargeData: Invalid Index: " + index + ", must >= 1.");

                    return false;
                }

                string productName = data.ProductName;

                productName = productName != null ? productName.Trim(new[] { ' ', '\t', '\r', '\n' }) : null;

                if (string.IsNullOrEmpty(productName))
                {
                    Debug.Log("ProcessShopChargeData: Empty ProductName.");

                    return false;
                }

                if (productName.EndsWith(_kGemString))
                {
                    data.ProductType = ProductType.Gem;

                    string gemString = productName.Remove(productName.Length - _kGemString.Length);

                    int gemNumber;

                    if (string.IsNullOrEmpty(gemString) || !int.TryParse(gemString, out gemNumber))
                    {
                        Debug.Log("ProcessShopChargeData: Invalid gem amount.");

                        return false;
                    }

                    data.Tag = gemNumber.ToString();
                }
                else if (productName.EndsWith(_kDiamondString))
                {
                    data.ProductType = ProductType.Gem;

                    string gemString = productName.Remove(productName.Length - _kDiamondString.Length);

                    int gemNumber;

                    if (string.IsNullOrEmpty(gemString) || !int.TryParse(gemString, out gemNumber))
                    {
                        Debug.Log("ProcessShopChargeData: Invalid gem amount.");

                        return false;
                    }

                    data.Tag = gemNumber.ToString();
                }
                else if (productName.EndsWith(_kDiamondAltString))
                {
                    data.ProductType = ProductType.Gem;

                    string gemString = productName.Remove(productName.Length - _kDiamondAltString.Length);

                    int gemNumber;

                    if (string.IsNullOrEmpty(gemString) || !int.TryParse(gemString, out gemNumber))
                    {
                        Debug.Log("ProcessShopChargeData: Invalid gem amount.");

                        return false;
                    }

                    data.Tag = gemNumber.ToString();
                }
                else if (productName.EndsWith(_kGemAltString))
                {
                    data.ProductType = ProductType.Gem;

                    string gemString = productName.Remove(productName.Length - _kGemAltString.Length);

                    int gemNumber;

                    if (string.IsNullOrEmpty(gemString) || !int.TryParse(gemString, out gemNumber))
                    {
                        Debug.Log("ProcessShopChargeData: Invalid gem amount.");

                        return false;
                    }

                    data.Tag = gemNumber.ToString();
                }
                else if (productName.StartsWith(_kThemeString))
                {
                    data.ProductType = ProductType.Theme;
                }
                else
                {
                    Debug.Log("ProcessShopChargeData: Empty ProductName.");

                    return false;
                }

                // Restores the saved purchase count; counts are keyed by Index, so renumbering the
                // CSV moves them to other products.
                data.BuyCount = this.GetProductBuyCount(data.Index);

                // Free IAP points.
                if (data.ProductCost < _kFreeProductCostThreshold)
                {
                    // Costs below 1, including 0, are marked non-repeatable; other rows keep
                    // whatever IsRepeated the parser gave them.
                    Debug.Log("Set unrepeatable IAP point ShopChargeData with index " + data.Index);
                    data.IsRepeated = false;
                }

                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Error processing ShopChargeData. Data will be dropped.");
                Debug.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Returns the stored purchase count for a product Index, or 0 when the key is absent,
        /// which the null default lets it detect.
        /// </summary>
        private int GetProductBuyCount(int dataIndex)
        {
            string keyName = string.Format(_kBuyCountPrefKeyFormat, dataIndex);

            string encryptedCount = PlayerPrefs.GetString(keyName, null);

            int productCount;

            if (encryptedCount == null)
            {
                productCount = 0;
            }
            else
            {
                EncryptedData<int> dataIn = new EncryptedData<int>(encryptedCount, false);

                productCount = dataIn.Value;
            }

            return productCount;
        }

        /// <summary>
        /// Increments the stored purchase count for a product Index, starting from 0 when absent,
        /// and returns the new value, e.g. a stored 2 becomes and returns 3.
        /// </summary>
        private int UpdateProductBuyCount(int dataIndex)
        {
            string keyName = string.Format(_kBuyCountPrefKeyFormat, dataIndex);

            string encryptedCount = PlayerPrefs.GetString(keyName, null);

            int productCount;

            if (encryptedCount == null)
            {
                productCount = 0;
            }
            else
            {
                EncryptedData<int> dataIn = new EncryptedData<int>(encryptedCount, false);

                productCount = dataIn.Value;
            }

            productCount += 1;

            EncryptedData<int> dataOut = new EncryptedData<int>(productCount);

            PlayerPrefs.SetString(keyName, dataOut.EncryptedValue);

            return productCount;
        }

        /// <summary>
        /// Created on first request and configured with _shopChargeDatas only at that point, so the
        /// popup keeps the list that Awake loaded.
        /// </summary>
        private ShopChargePopup GetShopChargePopup()
        {
            if (_shopChargePopup == null)
            {
                _shopChargePopup = Singleton<PopupManager>.singleton.GetPopup<ShopChargePopup>(true);
                _shopChargePopup.Configure (_shopChargeDatas);
            }

            return _shopChargePopup;
        }

        private ExitPopup GetExitPopup()
        {
            if (_exitPopup == null)
            {
                _exitPopup = Singleton<PopupManager>.singleton.GetPopup<ExitPopup>(true);
            }

            return _exitPopup;
        }

        private MessagePopup GetMessagePopup()
        {
            if (_messagePopup == null)
            {
                _messagePopup = Singleton<PopupManager>.singleton.GetPopup<MessagePopup>(true);
            }

            return _messagePopup;
        }

        /// <summary>
        /// Applies a paid product. The purchase count is bumped first so OnProductBoughtEvent
        /// listeners already see it; then a gem pack adds the number held in its Tag, while a theme
        /// extends its expiry and becomes the current theme. A theme purchase therefore raises
        /// OnThemeChangedEvent twice, once from SetThemeExpireDate and once from SetThemeName.
        /// </summary>
        private void RedeemProduct(ShopChargeData data)
        {
            if (data == null) throw new ArgumentNullException("data");

            data.BuyCount = this.UpdateProductBuyCount(data.Index);

            switch (data.ProductType)
            {
                case ProductType.Gem:

                    AddGem(int.Parse(data.Tag));

                    break;
                case ProductType.Theme:

                    this.ProlongThemeExpireDate(data.Tag);

                    this.SetThemeName(data.Tag);

                    break;
                default:

                    throw new Exception("ShopChargeManager: Invalid ProductType: " + data.ProductType + ". This should never happen.");
            }

            OnProductBought();
        }

        /// <summary>
        /// Linear search that returns the first product with this pay code, or null; it requires
        /// _shopChargeDatas to be loaded.
        /// </summary>
        private ShopChargeData GetShopChargeDataByPayCode(string payCode)
        {
            foreach (var product in _shopChargeDatas)
            {
                if (product.PayCode == payCode)
                {
                    return product;
                }
            }

            return null;
        }

        /// <summary>
        /// Clears gems, purchase counts and the reward timestamp, and sets every theme's expiry to
        /// DateTime.MinValue so that it reads as lapsed. With the gem key gone, the next GetGem
        /// reseeds StartingGem; with the timestamp gone, the next UpdateReward tick starts a new
        /// hour. The popup is refreshed only if it has already been created.
        /// </summary>
        private void ResetIapData()
        {
            Debug.LogWarning("Resetting IAP data...");

            PlayerPrefs.DeleteKey(_kGemPrefKey);

            foreach (ShopChargeData product in _shopChargeDatas)
            {
                if (product.ProductType == ProductType.Theme)
                {
                    this.SetThemeExpireDate(product.Tag, DateTime.MinValue);
                }

                string keyName = string.Format(_kBuyCountPrefKeyFormat, product.Index);

                PlayerPrefs.DeleteKey(keyName);

                product.BuyCount = 0;
            }

            PlayerPrefs.DeleteKey(_kRewardTimestampPrefKey);

            if (_shopChargePopup != null)
            {
                _shopChargePopup.UpdateUI();
            }
        }

        /// <summary>
        /// Backdates the reward timestamp to 10 seconds short of the full hour, so the first
        /// UpdateReward tick at least 10 seconds later finds more than 60 minutes elapsed and pays
        /// out; until then NotifyRemainingTime shows its fixed short-interval text.
        /// </summary>
        private void InstantReward()
        {
            Debug.LogWarning("Making instant reward...");

            EncryptedData<DateTime> dataOut = new EncryptedData<DateTime>(DateTime.Now - TimeSpan.FromMinutes(_kRewardMinutes) + TimeSpan.FromSeconds(_kUpdateRewardIntervalInSeconds));

            PlayerPrefs.SetString(_kRewardTimestampPrefKey, dataOut.EncryptedValue);
        }

        /// <summary>
        /// Each raiser invokes its delegate inside try/catch, so a throwing listener is logged
        /// instead of breaking the gem, theme or purchase update; such an exception still stops the
        /// remaining listeners in that multicast delegate.
        /// </summary>
        private void OnGemChanged(int value, int delta)
        {
            if (_onGemChangedCallback != null)
            {
                try
                {
                    _onGemChangedCallback(value, delta);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void OnThemeChanged(string themeName)
        {
            if (_onThemeChangedCallback != null)
            {
                try
                {
                    _onThemeChangedCallback(themeName);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void OnInsufficientGem()
        {
            if (_onInsufficientGemCallback != null)
            {
                try
                {
                    _onInsufficientGemCallback();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void OnProductBought()
        {
            if (_onProductBoughtCallback != null)
            {
                try
                {
                    _onProductBoughtCallback();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Called by MMarketAndroid when billing finishes. Failures are ignored, and a success
        /// whose pay code matches no loaded product is logged and not redeemed.
        /// </summary>
        private void HandleOnBillingFinishEvent(bool isSuccess, string payCode)
        {
            if (isSuccess)
            {
                ShopChargeData product = this.GetShopChargeDataByPayCode(payCode);

                if (product == null)
                {
                    Debug.LogError("ShopChargeManager: Unable to find ShopChargeData with matching paycode: " + payCode);

                    return;
                }

                this.RedeemProduct(product);
            }
        }
    }
}
