/*
 * Exercises NeuralNetwork and Neuron: layer sizes from a topology array, training and
 * backpropagation, saving and loading, the freeze, dropout, unfreeze and prune effects, activation
 * choice and the saturation flag. A topology array starts with the input width. Layers holds only
 * the layers after it, and each neuron has one weight for each value feeding it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace NeuralClone.Tests
{
    public class NeuralNetworkTests
    {
        [Fact]
        public void TrainingOnPaddedXorLowersTheError()
        {
            // Comme OnTrainClick
            var network = new NeuralNetwork(new[] { 20, 64, 32, 20 }, 0.1f);
            // XOR rows are padded with zeros up to the outer widths of the topology: 2 + 18 = 20
            // inputs and 1 + 19 = 20 outputs.
            var data = new[]
            {
                new { Inputs = new float[] { 0, 0 }, Expected = new float[] { 0 } },
                new { Inputs = new float[] { 0, 1 }, Expected = new float[] { 1 } },
                new { Inputs = new float[] { 1, 0 }, Expected = new float[] { 1 } },
                new { Inputs = new float[] { 1, 1 }, Expected = new float[] { 0 } }
            };
            var trainingSet = data.Select(d => new TrainingData
            {
                Inputs = d.Inputs.Concat(new float[18]).ToArray(),
                ExpectedOutputs = d.Expected.Concat(new float[19]).ToArray()
            }).ToArray();

            // ToArray takes a snapshot, so the later comparison still sees changes even when
            // training writes into the same array.
            var firstWeights = network.Layers[0][0].Weights.ToArray();
            var errors = new List<float>();
            // Train is called for one epoch at a time, so Epochs must add up to 20 and LastError
            // is read once per epoch.
            for (int epoch = 0; epoch < 20; epoch++)
            {
                network.Train(trainingSet, 1);
                errors.Add(network.LastError);
            }

            Assert.Equal(20, network.Epochs);
            // Only the first and last errors are compared, so rises and falls in between do not
            // fail the test.
            Assert.True(errors.Last() < errors.First(), $"{errors.First()} -> {errors.Last()}");
            Assert.NotEqual(firstWeights, network.Layers[0][0].Weights);
        }

        [Fact]
        public void TopologyGivesLayerSizesAndWeightsPerNeuron()
        {
            var network = new NeuralNetwork(new[] { 3, 5, 2 }, 0.5f);

            // [3,5,2] gives two layers of 5 and 2 neurons, and the first layer takes the input
            // width of 3 as its weight count.
            Assert.Equal(new[] { 5, 2 }, network.Layers.Select(l => l.Count));
            Assert.All(network.Layers[0], n => Assert.Equal(3, n.Weights.Length));
            Assert.All(network.Layers[1], n => Assert.Equal(5, n.Weights.Length));
        }

        [Fact]
        public void SaveThenLoadGivesTheSameModelAndMissingFileGivesNull()
        {
            var network = new NeuralNetwork(new[] { 3, 4, 2 }, 0.25f);
            // Three epochs make Epochs and LastError non-default before saving. The freeze on
            // layer 1 and tanh on neuron 0/1 set flags and an activation that must survive the
            // round trip.
            network.Train(new[] { new TrainingData { Inputs = new float[] { 1, 0, 1 }, ExpectedOutputs = new float[] { 1, 0 } } }, 3);
            network.ApplyEffect("freeze", 1);
            network.SetActivation(0, 1, "tanh");

            string path = Path.GetTempFileName();
            network.Save(path);
            var loaded = NeuralNetwork.Load(path);
            // The file is deleted right after loading, so the last Load on the same path tests the
            // missing-file case, which must return null.
            File.Delete(path);

            Assert.Equal(3, loaded.Epochs);
            Assert.Equal(0.25f, loaded.LearningRate);
            Assert.Equal(network.LastError, loaded.LastError);
            Assert.Equal(network.Layers.Select(l => l.Count), loaded.Layers.Select(l => l.Count));
            for (int l = 0; l < network.Layers.Count; l++)
                for (int n = 0; n < network.Layers[l].Count; n++)
                {
                    var expected = network.Layers[l][n];
                    var actual = loaded.Layers[l][n];
                    // Weights and biases are compared exactly, so saving and loading must not lose
                    // any float precision.
                    Assert.Equal(expected.Weights, actual.Weights);
                    Assert.Equal(expected.Bias, actual.Bias);
                    Assert.Equal(expected.Flags, actual.Flags);
                    Assert.Equal(expected.ActivationType, actual.ActivationType);
                }
            Assert.Equal("tanh", loaded.Layers[0][1].ActivationType);
            Assert.True(loaded.Layers[1][0].Flags.HasFlag(NeuronFlags.Frozen));

            Assert.Null(NeuralNetwork.Load(path));
        }

        [Fact]
        public void FrozenLayerKeepsItsWeightsWhileOthersLearn()
        {
            var network = new NeuralNetwork(new[] { 2, 3, 3, 1 });
            // With [2,3,3,1], layer 1 is the second hidden layer. One Forward and Backward pass
            // must leave its weights unchanged while the output layer 2 still changes.
            network.ApplyEffect("freeze", 1);
            var frozen = network.Layers[1].Select(n => n.Weights.ToArray()).ToList();
            var output = network.Layers[2][0].Weights.ToArray();

            network.Forward(new float[] { 1, 1 });
            network.Backward(new float[] { 0 });

            for (int i = 0; i < frozen.Count; i++)
                Assert.Equal(frozen[i], network.Layers[1][i].Weights);
            Assert.NotEqual(output, network.Layers[2][0].Weights);
        }

        [Fact]
        public void DropoutSilencesNeuronsAndUnfreezeWakesThem()
        {
            var network = new NeuralNetwork(new[] { 2, 3, 2 });
            network.ApplyEffect("freeze", 0);
            network.ApplyEffect("dropout", 1f);
            // After freezing layer 0 and applying dropout with 1f, every output must be 0.
            Assert.All(network.Forward(new float[] { 1, 1 }), o => Assert.Equal(0f, o));

            network.ApplyEffect("unfreeze");
            // Unfreeze must leave Active set and Frozen cleared on every neuron in every layer,
            // after which no output may be 0.
            Assert.All(network.Layers.SelectMany(l => l), n => Assert.Equal(NeuronFlags.Active, n.Flags & (NeuronFlags.Active | NeuronFlags.Frozen)));
            Assert.All(network.Forward(new float[] { 1, 1 }), o => Assert.NotEqual(0f, o));
        }

        [Fact]
        public void PruneZeroesOnlyWeightsUnderTheThreshold()
        {
            var network = new NeuralNetwork(new[] { 4, 6, 3 });
            var before = network.Layers.SelectMany(l => l).SelectMany(n => n.Weights).ToArray();

            // Prune 0.25 sets every weight with an absolute value below 0.25 to zero. For example,
            // -0.2 becomes 0 and 0.3 stays. Exactly 0.25 also stays, because the comparison is
            // strict.
            network.ApplyEffect("prune", 0.25f);

            var after = network.Layers.SelectMany(l => l).SelectMany(n => n.Weights).ToArray();
            Assert.Equal(before.Select(w => Math.Abs(w) < 0.25f ? 0f : w), after);
        }

        /// <summary>
        /// One weight of 1, bias 0 and input -2 give a sum of -2. relu gives 0. TANH in capitals
        /// still selects tanh, giving about -0.96403. linear gives -2. Unknown swish falls back to
        /// sigmoid: 1/(1+e²) ≈ 0.11920. Values are checked to 4 decimal places.
        /// </summary>
        [Theory]
        [InlineData("relu", 0f)]
        [InlineData("TANH", -0.96403f)]
        [InlineData("linear", -2f)]
        [InlineData("swish", 0.11920f)]
        public void SetActivationTypePicksTheFunctionOrFallsBackToSigmoid(string type, float expected)
        {
            var neuron = new Neuron(1) { Bias = 0f };
            neuron.Weights[0] = 1f;
            neuron.SetActivationType(type);

            Assert.Equal(expected, neuron.Forward(new[] { -2f }), 4);
            // The same output after a System.Text.Json round trip means the chosen activation must
            // survive serialization.
            var copy = JsonSerializer.Deserialize<Neuron>(JsonSerializer.Serialize(neuron));
            Assert.Equal(expected, copy.Forward(new[] { -2f }), 4);
        }

        [Fact]
        public void ForwardFlagsSaturationOnlyNearTheBounds()
        {
            var neuron = new Neuron(1) { Bias = 0f };
            neuron.Weights[0] = 1f;

            // A large input must set Saturated and input 0 must clear it again, so the flag is
            // recomputed on every Forward instead of only ever being set.
            neuron.Forward(new[] { 10f });
            Assert.True(neuron.Flags.HasFlag(NeuronFlags.Saturated));
            neuron.Forward(new[] { 0f });
            Assert.False(neuron.Flags.HasFlag(NeuronFlags.Saturated));
        }
    }
}
