using System.Collections.Generic;

namespace TheGreatGame.Sim;

/// <summary>
/// A place with hands in it: where men work and take wages.
/// </summary>
public interface IEmployer
{
    string Name { get; }
    float Wage { get; }
    /// <summary>
    /// How many more men this place can take on.
    /// </summary>
    int Vacancies { get; }
    /// <summary>
    /// The men working here now.
    /// </summary>
    List<Person> Workers { get; }
}
