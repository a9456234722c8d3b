/*
 * Checks the text NeuralNetwork writes to the console when it shows its architecture, inspects a
 * neuron or meets an unknown effect. Each test routes Console.Out into a string through Capture
 * and asserts on substrings.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace NeuralClone.Tests
{
    // Seule classe qui redirige Console.Out : les classes tournent en parallèle.
    public class ConsoleOutputTests
    {
        /// <summary>
        /// Swaps Console.Out for a StringWriter and runs the action. The old writer is restored in
        /// finally, so a throwing action cannot leave later code writing into the buffer. The text
        /// is read only after the restore.
        /// </summary>
        private static string Capture(Action action)
        {
            var previous = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previous);
            }
            return writer.ToString();
        }

        [Fact]
        public void ShowArchitectureCountsActiveAndFrozenNeurons()
        {
            var network = new NeuralNetwork(new[] { 2, 3, 1 });
            network.ApplyEffect("freeze", 0);

            string output = Capture(network.ShowArchitecture);

            // Freezing layer 0 must mark all three hidden neurons frozen while the output layer
            // has none frozen. The count still reads "3 actifs", so frozen neurons also count as
            // active.
            Assert.Contains("Couche 0: 3 neurones (3 actifs, 3 gelés)", output);
            Assert.Contains("Couche 1: 1 neurones (1 actifs, 0 gelés)", output);
        }

        [Fact]
        public void InspectNeuronPrintsTheNeuronOrSaysItIsMissing()
        {
            var network = new NeuralNetwork(new[] { 2, 3, 1 });

            string output = Capture(() => network.InspectNeuron(1, 0));
            Assert.Contains("=== Neurone L1N0 ===", output);
            Assert.Contains("Activation: sigmoid", output);
            // The Poids line must split into 3 parts on ", ". L1N0 is in the output layer, so it
            // holds one weight for each neuron of the 3-wide hidden layer.
            Assert.Equal(3, output.Split('\n').Single(l => l.StartsWith("Poids:")).Split(", ").Length);

            // Topology [2,3,1] gives only layers 0 and 1, so index 2 must report a missing neuron.
            Assert.Contains("[Erreur] Neurone introuvable", Capture(() => network.InspectNeuron(2, 0)));
        }

        [Fact]
        public void UnknownEffectIsReported()
        {
            var network = new NeuralNetwork(new[] { 2, 3, 1 });

            Assert.Contains("[Effet] Inconnu: warp", Capture(() => network.ApplyEffect("warp")));
        }
    }
}
