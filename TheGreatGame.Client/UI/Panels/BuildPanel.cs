using TheGreatGame.Sim;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;
using static TheGreatGame.Client.UI.UiKit;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI.Panels
{
    /// <summary>
    /// Raising buildings: what can be raised, what it costs, and where.
    /// </summary>
    public sealed class BuildPanel : Panel
    {
        /// <summary>
        /// Title of this tab. Build and Refresh add nothing, so the panel root stays empty.
        /// </summary>
        public override string Title => "Стройка";

        protected override void Build()
        {
        }

        public override void Refresh()
        {
        }
    }
}
