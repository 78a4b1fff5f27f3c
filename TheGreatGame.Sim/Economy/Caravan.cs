using TheGreatGame.Sim.Content;

namespace TheGreatGame.Sim.Economy
{
    /// <summary>
    /// Обоз с грузом одного товара в пути между поселениями.
    /// </summary>
    public sealed class Caravan
    {
        public readonly Settlement From;
        public readonly Settlement To;
        public readonly Resource Resource;
        public float Amount;
        public int DaysLeft;

        public Caravan(Settlement from, Settlement to, Resource resource, float amount, int days)
        {
            From       = from;
            To         = to;
            Resource   = resource;
            Amount     = amount;
            DaysLeft   = days;
        }
    }

    /// <summary>
    /// Покупатель на рынке, загружающий обоз за счёт торгового дома.
    /// </summary>
    public sealed class CaravanLoading : IMarketBuyer
    {
        readonly Merchants _guild;
        public readonly Settlement To;
        public float Loaded;

        public CaravanLoading(Merchants guild, Settlement to)
        {
            _guild = guild;
            To     = to;
        }

        /// <summary>
        /// The cost is charged to GuildCash with no balance check, so the guild's cash can drop
        /// below zero. Loaded only sums amounts.
        /// </summary>
        public void Receive(Resource resource, float amount, float cost)
        {
            _guild.GuildCash -= cost;
            Loaded          += amount;
        }
    }

    /// <summary>
    /// Продавец на рынке, сбывающий товар с комиссионного склада в пользу торгового дома.
    /// </summary>
    public sealed class Consignment : IMarketSeller
    {
        readonly Merchants _guild;
        readonly Stockpile _goods;

        public Consignment(Merchants guild, Stockpile goods)
        {
            _guild = guild;
            _goods = goods;
        }

        /// <summary>
        /// Goods leave the consignment stock and revenue goes to GuildCash. Take caps the removal
        /// at the amount held.
        /// </summary>
        public void Deliver(Resource resource, float amount, float revenue)
        {
            _goods.Take(resource, amount);
            _guild.GuildCash += revenue;
        }
    }
}
