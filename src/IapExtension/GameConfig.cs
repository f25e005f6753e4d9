/*
 * Holds five integer settings, each a plain settable property with no checks.
 */
namespace IapExtension
{
    public class GameConfig
    {
        public int StartingGem { get; set; }

        public int GemsPerRound { get; set; }

        public int ScoresForBonus { get; set; }

        public int GemsPerBonus { get; set; }

        public int ThemeProlongDays { get; set; }
    }
}
