/*
 * Holds one settlement's market state, kept as parallel per-resource arrays indexed by the
 * resource enum value. Prices start at the merchants' base prices and can then be overwritten one
 * at a time with SetPrice. Record stores one trading result per resource: supply, demand, amount
 * sold, imports and exports. It replaces the previous values rather than adding to them. The
 * marketplace also owns a consignment stockpile and a list of extra bids.
 */
using System.Collections.Generic;
using TheGreatGame.Sim.Content;

namespace TheGreatGame.Sim.Economy
{
    /// <summary>
    /// A request for an amount of one resource, with a highest acceptable price.
    /// </summary>
    public readonly struct Want
    {
        public readonly Resource Resource;
        public readonly float Amount;
        public readonly float MaxPrice;

        public Want(Resource resource, float amount, float maxPrice)
        {
            Resource = resource;
            Amount   = amount;
            MaxPrice = maxPrice;
        }
    }

    /// <summary>
    /// An additional purchase request from a specific IMarketBuyer for an amount of one resource.
    /// </summary>
    public readonly struct ExtraBid
    {
        public readonly IMarketBuyer Buyer;
        public readonly Resource Resource;
        public readonly float Amount;

        public ExtraBid(IMarketBuyer buyer, Resource resource, float amount)
        {
            Buyer    = buyer;
            Resource = resource;
            Amount   = amount;
        }
    }

    /// <summary>
    /// Рынок поселения: цены и итоги торгов по каждому товару.
    /// </summary>
    public sealed class Marketplace
    {
        /// <summary>
        /// Every array has ResourceInfo.Count slots, so a resource's enum value must fall between 0
        /// and Count − 1.
        /// </summary>
        readonly float[] _price    = new float[ResourceInfo.Count];
        readonly float[] _supply   = new float[ResourceInfo.Count];
        readonly float[] _demand   = new float[ResourceInfo.Count];
        readonly float[] _sold     = new float[ResourceInfo.Count];
        readonly float[] _imported = new float[ResourceInfo.Count];
        readonly float[] _exported = new float[ResourceInfo.Count];

        /// <summary>
        /// Goods held at this market for sale on behalf of others.
        /// </summary>
        public readonly Stockpile Consignment = new Stockpile();

        public readonly List<ExtraBid> ExtraBids = new List<ExtraBid>();

        /// <summary>
        /// Copies base prices only once, when the marketplace is built. Later changes to the
        /// merchants' pressure do not reach these prices unless SetPrice is called.
        /// </summary>
        public Marketplace(Merchants merchants)
        {
            foreach (var resource in ResourceInfo.All)
                _price[(int)resource] = merchants.BasePrice(resource);
        }

        public float Price(Resource r)      => _price[(int)r];
        public float Supply(Resource r)     => _supply[(int)r];
        public float Demand(Resource r)     => _demand[(int)r];
        public float Sold(Resource r)       => _sold[(int)r];
        public float Imported(Resource r)   => _imported[(int)r];
        public float Exported(Resource r)   => _exported[(int)r];

        public void SetPrice(Resource r, float price) => _price[(int)r] = price;

        /// <summary>
        /// Overwrites the five recorded totals for a resource. Values from the previous call are
        /// lost.
        /// </summary>
        internal void Record(Resource r, float supply, float demand, float sold,
                             float imported, float exported)
        {
            _supply[(int)r]   = supply;
            _demand[(int)r]   = demand;
            _sold[(int)r]     = sold;
            _imported[(int)r] = imported;
            _exported[(int)r] = exported;
        }
    }
}
