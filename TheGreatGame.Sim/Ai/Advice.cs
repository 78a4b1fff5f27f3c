/*
 * Pairs an advice topic with its text; both readonly fields are set once in the constructor.
 */
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Ai {
    public sealed class Advice {
        public readonly AdviceTopic Topic;
        public readonly string Text;

        public Advice(AdviceTopic topic, string text) {
            Topic = topic;
            Text = text;
        }
    }
}
