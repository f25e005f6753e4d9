namespace IapExtension
{
    public static class Constants
    {
        // Paths under Resources, without extension, as Resources.Load takes them.
        public const string GameConfigCsvPath = "IapExtension/GameConfig";

        public const string IapCsvPath = "IapExtension/IapData";

        public const string SHOP_CHARGE_TYPE_ICON_PATH = "IapExtension/Icons/";
    }
}
