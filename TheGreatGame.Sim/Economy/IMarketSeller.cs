/*
 * Market callbacks: a buyer receives goods at a cost, and a seller delivers goods for revenue.
 */
namespace TheGreatGame.Sim.Economy;

public interface IMarketBuyer
{
    void Receive(Resource resource, float amount, float cost);
}

public interface IMarketSeller
{
    void Deliver(Resource resource, float amount, float revenue);
}
