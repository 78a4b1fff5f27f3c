using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim
{
    /// <summary>
    /// A workplace held by a tenant household: the tenant trades on its own stock and
    /// keeps its own books, and the lord is owed an obrok share of what it makes.
    /// </summary>
    public sealed class Lease : IMarketSeller, IMarketBuyer
    {
        public readonly Household Master;
        public readonly float ObrokShare;
        public readonly Stockpile Stock = new Stockpile();
        /// <summary>
        /// An owned lease does not count toward the lord's workshop limit in
        /// Settlement.CountLordWorkshops.
        /// </summary>
        public readonly bool Owned;

        public Lease(Household master, float obrokShare, bool owned = false)
        {
            Master = master;
            ObrokShare = obrokShare;
            Owned = owned;
        }

        /// <summary>The tenant's book: the lord's take is not their revenue.</summary>
        public float Revenue;

        /// <summary>The tenant's book: fees and inputs.</summary>
        public float Costs;

        /// <summary>What the land returned last day, for the books.</summary>
        public float ProfitYesterday;

        /// <summary>Days the tenancy has been losing.</summary>
        public int DaysInLoss;

        public void Deliver(Resource resource, float amount, float revenue)
        {
            // Goods come out of the lease's own Stock, not the settlement's.
            Stock.Take(resource, amount);
            // The lease has no purse of its own. Money goes straight to the master household's
            // Savings, and the book line beside it is only a record.
            Master.Savings += revenue;
            Revenue += revenue;
        }

        public void Receive(Resource resource, float amount, float cost)
        {
            // Inputs are paid from the household's Savings with no balance check, and they land in
            // the lease's Stock.
            Master.Savings -= cost;
            Costs += cost;
            Stock.Add(resource, amount);
        }
    }
}
