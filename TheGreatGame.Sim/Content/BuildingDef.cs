/*
 * Describes the buildings that can be put up. Each one has an id, a name, an epoch, labor days, a
 * resource cost and an upkeep, and comes in one of three kinds: a workplace, a house or a
 * clearing. Every field is readonly and set once in its constructor. Each derived constructor
 * passes the shared values up to the protected base constructor.
 */
namespace TheGreatGame.Sim.Content;

using TheGreatGame.Sim.Economy;

/// <summary>
/// Общее описание постройки: стоимость, трудозатраты, эпоха и содержание.
/// </summary>
public abstract class BuildingDef
{
    /// <summary>
    /// Key used to identify the definition.
    /// </summary>
    public readonly string Id;
    public readonly string Name;
    /// <summary>
    /// Epoch from which the building is available.
    /// </summary>
    public readonly int Epoch;
    /// <summary>
    /// Days of labor needed to finish the building.
    /// </summary>
    public readonly int LaborDays;
    /// <summary>
    /// Stored as the same array that was passed in, without copying it.
    /// </summary>
    public readonly ResourceAmount[] Cost;
    public readonly float Upkeep;

    /// <summary>
    /// Protected, so a definition can only be made through one of the sealed kinds below.
    /// </summary>
    protected BuildingDef(string id, string name, int epoch, int laborDays, ResourceAmount[] cost, float upkeep)
    {
        Id        = id;
        Name      = name;
        Epoch     = epoch;
        LaborDays = laborDays;
        Cost      = cost;
        Upkeep    = upkeep;
    }
}

/// <summary>
/// Рабочее место: выпускает товар силами работников, возможно расходуя сырьё.
/// </summary>
public sealed class WorkplaceDef : BuildingDef
{
    public const int WorkshopLimit = 2;

    /// <summary>
    /// The single resource this workplace produces.
    /// </summary>
    public readonly Resource Output;
    /// <summary>
    /// Output is scaled by worker count, so a workplace produces nothing while it has no workers.
    /// </summary>
    public readonly float OutputPerWorker;
    /// <summary>
    /// Upper limit on the number of workers.
    /// </summary>
    public readonly int MaxWorkers;
    /// <summary>
    /// Per-worker consumption. This is empty for extraction buildings.
    /// </summary>
    public readonly ResourceAmount[] InputsPerWorker;
    public readonly float CoinsPerWorker;

    public readonly bool LordOnly;

    /// <summary>
    /// Inputs and coins per worker are optional and default to none, and lordOnly defaults to
    /// false.
    /// </summary>
    public WorkplaceDef(string id, string name, int epoch, int laborDays, ResourceAmount[] cost, float upkeep,
                   Resource output, float outputPerWorker, int maxWorkers,
                   ResourceAmount[]? inputsPerWorker = null, float coinsPerWorker = 0f, bool lordOnly = false)
        : base(id, name, epoch, laborDays, cost, upkeep)
    {
        Output          = output;
        OutputPerWorker = outputPerWorker;
        MaxWorkers      = maxWorkers;
        // A null input list becomes an empty array, so IsExtraction is true for it and callers
        // never see null.
        InputsPerWorker = inputsPerWorker ?? System.Array.Empty<ResourceAmount>();
        CoinsPerWorker  = coinsPerWorker;
        LordOnly        = lordOnly;
    }

    /// <summary>Добыча: производство без сырья.</summary>
    public bool IsExtraction => InputsPerWorker.Length == 0;
}

/// <summary>
/// Жилище: вместимость и удобство.
/// </summary>
public sealed class HouseDef : BuildingDef
{
    /// <summary>
    /// Number of residents the house holds.
    /// </summary>
    public readonly int Capacity;
    /// <summary>
    /// Comfort value that Wellbeing.Evaluate reads as the home term for a household that lives
    /// here.
    /// </summary>
    public readonly float Comfort;

    public HouseDef(string id, string name, int epoch, int laborDays, ResourceAmount[] cost, float upkeep,
               int capacity, float comfort)
        : base(id, name, epoch, laborDays, cost, upkeep)
    {
        Capacity = capacity;
        Comfort  = comfort;
    }
}

/// <summary>
/// Расчистка: превращает один природный ресурс участка в другой с новым богатством и разовой выработкой.
/// </summary>
public sealed class ClearingDef : BuildingDef
{
    /// <summary>
    /// Natural resource the plot has before clearing.
    /// </summary>
    public readonly Resource From;
    /// <summary>
    /// Natural resource the plot has after clearing.
    /// </summary>
    public readonly Resource To;
    /// <summary>
    /// Richness the plot gets after the change.
    /// </summary>
    public readonly float NewRichness;
    /// <summary>
    /// Resource and amount produced once when the clearing is done.
    /// </summary>
    public readonly ResourceAmount Yield;

    /// <summary>
    /// A clearing has no input here for cost or upkeep: the base class receives an empty cost array
    /// and zero upkeep.
    /// </summary>
    public ClearingDef(string id, string name, int epoch, int laborDays, Resource from, Resource to, float newRichness,
                  ResourceAmount @yield)
        : base(id, name, epoch, laborDays, System.Array.Empty<ResourceAmount>(), 0f)
    {
        From        = from;
        To          = to;
        NewRichness = newRichness;
        Yield       = @yield;
    }
}
