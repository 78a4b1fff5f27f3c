/*
 * Lists the topics advice can cover and the kinds of problem the code distinguishes.
 */
namespace TheGreatGame.Sim.Ai;

public enum AdviceTopic { Overview, Laws, Economy, Build, People }

public enum ProblemKind
{
    NoWorkers, FewWorkers, NoInputs, Idle, NoMaterials,
    NoBuilders, Hungry, Unhappy, Empty, Homeless,
}
