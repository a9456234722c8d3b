/*
 * Builds a fully connected feed-forward network from a topology array, trains it one example at a
 * time with gradient descent, and lets callers alter it at run time, inspect it, and save or load
 * it as JSON. Forward must run before Backward on the same example. Forward records the network
 * input here, and each neuron records its own output, which Backward then reads. Train runs that
 * pair for every example. The effects change neuron weights and flags directly, and those flags
 * decide whether a neuron fires in Forward and whether it learns in Backward. Save writes the
 * topology with each neuron's state, and Load rebuilds the network from that and overwrites every
 * neuron in order.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace NeuralClone
{
    /// <summary>
    /// One training example. ExpectedOutputs needs at least one value per output neuron, because
    /// Backward and Train index it by output position.
    /// </summary>
    public class TrainingData
    {
        public float[] Inputs { get; set; } = Array.Empty<float>();
        public float[] ExpectedOutputs { get; set; } = Array.Empty<float>();
    }

    public class NeuralNetwork
    {
        /// <summary>
        /// Layers[0] is the first layer that has neurons, because the input layer has none. Each
        /// neuron's Weights length equals the size of the layer before it.
        /// </summary>
        public List<List<Neuron>> Layers { get; set; }
        public SpellObserver Observer { get; set; }
        public float LearningRate { get; set; }
        public int Epochs { get; private set; }
        public float LastError { get; private set; }
        /// <summary>
        /// Forward sets this and Backward reads it for the first layer's weight update. It holds
        /// the caller's array reference, so changing that array between the two calls changes the
        /// update.
        /// </summary>
        private float[] lastInputs = Array.Empty<float>();

        /// <summary>
        /// The first topology entry is only the input width. For example, {2,3,1} gives a layer of
        /// 3 neurons with 2 weights each, then 1 neuron with 3 weights.
        /// </summary>
        public NeuralNetwork(int[] topology, float learningRate = 0.1f)
        {
            LearningRate = learningRate;
            Epochs = 0;
            Layers = new List<List<Neuron>>();

            for (int i = 1; i < topology.Length; i++)
            {
                var layer = new List<Neuron>();
                for (int j = 0; j < topology[i]; j++)
                {
                    layer.Add(new Neuron(topology[i - 1]));
                }
                Layers.Add(layer);
            }

            // The observer receives the output layer's list object itself.
            Observer = new SpellObserver(Layers.Last());
        }

        // ============ FORWARD & BACKWARD ============
        public float[] Forward(float[] inputs)
        {
            // Each layer's output array becomes the next layer's input. An inactive neuron puts 0
            // into its slot.
            float[] current = inputs;
            lastInputs = inputs;
            foreach (var layer in Layers)
            {
                var outputs = new float[layer.Count];
                for (int i = 0; i < layer.Count; i++)
                    outputs[i] = layer[i].Forward(current);
                current = outputs;
            }
            return current;
        }

        /// <summary>
        /// Three passes run in order: the output deltas, then the hidden deltas from back to front,
        /// then the weight updates. All deltas are computed before any weight changes, so hidden
        /// deltas use the same weights that produced the outputs.
        /// </summary>
        public void Backward(float[] expectedOutputs)
        {
            var outputLayer = Layers.Last();
            for (int i = 0; i < outputLayer.Count; i++)
            {
                var neuron = outputLayer[i];
                // The error is target minus output, so adding LearningRate * Delta * input in the
                // update pass moves the output toward the target.
                float error = expectedOutputs[i] - neuron.LastOutput;
                neuron.Delta = error * neuron.ActivateDerivative(neuron.LastOutput);
            }

            // Each layer needs the next layer's deltas, hence the reverse order.
            // nextNeuron.Weights[i] is that neuron's connection from neuron i of this layer.
            for (int l = Layers.Count - 2; l >= 0; l--)
            {
                var layer = Layers[l];
                var nextLayer = Layers[l + 1];

                for (int i = 0; i < layer.Count; i++)
                {
                    float sum = 0f;
                    foreach (var nextNeuron in nextLayer)
                        sum += nextNeuron.Weights[i] * nextNeuron.Delta;

                    layer[i].Delta = sum * layer[i].ActivateDerivative(layer[i].LastOutput);
                }
            }

            for (int l = 0; l < Layers.Count; l++)
            {
                // The previous layer's outputs are read back from LastOutput, so they match this
                // example only if no other Forward call ran in between.
                var prevOutputs = l == 0 ? lastInputs : GetLayerOutputs(l - 1);

                foreach (var neuron in Layers[l])
                {
                    // Frozen neurons and neurons without the Learning flag keep their weights.
                    // Their Delta has already been set and has still been passed back to earlier
                    // layers.
                    if (!neuron.Flags.HasFlag(NeuronFlags.Learning) || neuron.Flags.HasFlag(NeuronFlags.Frozen))
                        continue;

                    for (int i = 0; i < neuron.Weights.Length; i++)
                    {
                        // Weights beyond the previous layer's output count are multiplied by 0, so
                        // they stay unchanged.
                        float prevOutput = i < prevOutputs.Length ? prevOutputs[i] : 0f;
                        neuron.Weights[i] += LearningRate * neuron.Delta * prevOutput;
                    }

                    neuron.Bias += LearningRate * neuron.Delta;
                }
            }
        }

        private float[] GetLayerOutputs(int layerIndex)
            => Layers[layerIndex].Select(n => n.LastOutput).ToArray();

        // ============ TRAINING ============
        public void Train(TrainingData[] dataset, int epochs)
        {
            // Weights change after every example, so an epoch's error mixes outputs taken at
            // different points during that epoch.
            Console.WriteLine($"\n[Training] Début sur {dataset.Length} exemples × {epochs} époques");

            for (int e = 0; e < epochs; e++)
            {
                float totalError = 0f;

                foreach (var data in dataset)
                {
                    var outputs = Forward(data.Inputs);
                    Backward(data.ExpectedOutputs);

                    for (int i = 0; i < outputs.Length; i++)
                    {
                        // The outputs here come from Forward, before this example's Backward
                        // changed the weights.
                        float error = data.ExpectedOutputs[i] - outputs[i];
                        totalError += error * error;
                    }
                }

                // This is the squared error summed over outputs and averaged over examples. For
                // example, errors of 0.5 and -0.5 on two one-output examples give 0.5 / 2 = 0.25.
                // An empty dataset gives 0/0, which is NaN.
                LastError = totalError / dataset.Length;
                // Epochs keeps counting across Train calls and is restored by Load.
                Epochs++;

                // Progress prints at epochs 1, 101, 201 and so on, and always at the final epoch.
                if (e % 100 == 0 || e == epochs - 1)
                    Console.WriteLine($"Époque {e + 1}/{epochs} - Erreur MSE: {LastError:F6}");
            }

            Console.WriteLine($"[Training] Terminé - {Epochs} époques totales\n");
        }

        // ============ EFFETS ============
        public void ApplyEffect(string effect, params object[] args)
        {
            // The effect name matches in any case. args[0] is unboxed with an explicit cast, so it
            // has to be a boxed float, or a boxed int for freeze and reset. Any other boxed type
            // throws InvalidCastException.
            switch (effect.ToLower())
            {
                case "dropout":
                    float dropoutRate = args.Length > 0 ? (float)args[0] : 0.2f;
                    ApplyDropout(dropoutRate);
                    break;
                case "noise":
                    float noiseLevel = args.Length > 0 ? (float)args[0] : 0.1f;
                    ApplyNoise(noiseLevel);
                    break;
                case "freeze":
                    // The -1 default is rejected by FreezeLayer, while the same -1 makes
                    // ResetWeights cover every layer.
                    int layerToFreeze = args.Length > 0 ? (int)args[0] : -1;
                    FreezeLayer(layerToFreeze);
                    break;
                case "unfreeze":
                    UnfreezeAll();
                    break;
                case "saturate":
                    SaturateRandom();
                    break;
                case "reset":
                    int layerToReset = args.Length > 0 ? (int)args[0] : -1;
                    ResetWeights(layerToReset);
                    break;
                case "boost":
                    float boostFactor = args.Length > 0 ? (float)args[0] : 1.5f;
                    BoostWeights(boostFactor);
                    break;
                case "prune":
                    float threshold = args.Length > 0 ? (float)args[0] : 0.01f;
                    PruneWeights(threshold);
                    break;
                default:
                    Console.WriteLine($"[Effet] Inconnu: {effect}");
                    break;
            }
        }

        /// <summary>
        /// Each neuron is dropped independently, so a rate of 0.2 disables about one in five. A
        /// dropped neuron returns 0 from Forward until UnfreezeAll sets Active again.
        /// </summary>
        private void ApplyDropout(float rate)
        {
            var rand = new Random();
            int disabled = 0;
            foreach (var layer in Layers)
            {
                foreach (var neuron in layer)
                {
                    if (rand.NextDouble() < rate)
                    {
                        neuron.Flags &= ~NeuronFlags.Active;
                        disabled++;
                    }
                }
            }
            Console.WriteLine($"[Dropout] {disabled} neurones désactivés ({rate * 100:F0}%)");
        }

        /// <summary>
        /// Each weight moves by a uniform amount in [-level, level), and biases are left as they
        /// are.
        /// </summary>
        private void ApplyNoise(float level)
        {
            var rand = new Random();
            int modified = 0;
            foreach (var layer in Layers)
            {
                foreach (var neuron in layer)
                {
                    for (int i = 0; i < neuron.Weights.Length; i++)
                    {
                        neuron.Weights[i] += (float)(rand.NextDouble() * 2 - 1) * level;
                        modified++;
                    }
                }
            }
            Console.WriteLine($"[Noise] {modified} poids perturbés (niveau: {level:F3})");
        }

        /// <summary>
        /// Frozen only blocks weight updates in Backward. Frozen neurons still fire and still pass
        /// deltas back.
        /// </summary>
        private void FreezeLayer(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= Layers.Count)
            {
                Console.WriteLine("[Freeze] Index invalide");
                return;
            }
            foreach (var neuron in Layers[layerIndex])
                neuron.Flags |= NeuronFlags.Frozen;
            Console.WriteLine($"[Freeze] Couche {layerIndex} gelée");
        }

        /// <summary>
        /// Active is also set here, which undoes any earlier dropout.
        /// </summary>
        private void UnfreezeAll()
        {
            int unfrozen = 0;
            foreach (var layer in Layers)
            {
                foreach (var neuron in layer)
                {
                    neuron.Flags &= ~NeuronFlags.Frozen;
                    neuron.Flags |= NeuronFlags.Active;
                    unfrozen++;
                }
            }
            Console.WriteLine($"[Unfreeze] {unfrozen} neurones dégelés et réactivés");
        }

        /// <summary>
        /// One random neuron's weights are scaled by 10 while its bias stays the same. That pushes
        /// sigmoid outputs toward 0 or 1, so Forward may set its Saturated flag.
        /// </summary>
        private void SaturateRandom()
        {
            var rand = new Random();
            var layer = Layers[rand.Next(Layers.Count)];
            var neuron = layer[rand.Next(layer.Count)];
            for (int i = 0; i < neuron.Weights.Length; i++)
                neuron.Weights[i] *= 10f;
            Console.WriteLine($"[Saturate] Neurone aléatoire saturé");
        }

        private void ResetWeights(int layerIndex)
        {
            var rand = new Random();
            // -1 selects every layer. A non-negative index has to be below Layers.Count, or the
            // indexer throws. New values use the constructor's range of [-0.5, 0.5).
            var layers = layerIndex >= 0 ? new List<List<Neuron>>() { Layers[layerIndex] } : Layers;
            int count = 0;

            foreach (var layer in layers)
            {
                foreach (var neuron in layer)
                {
                    for (int i = 0; i < neuron.Weights.Length; i++)
                        neuron.Weights[i] = (float)(rand.NextDouble() * 2 - 1) * 0.5f;
                    neuron.Bias = (float)(rand.NextDouble() * 2 - 1) * 0.5f;
                    count++;
                }
            }
            Console.WriteLine($"[Reset] {count} neurones réinitialisés");
        }

        /// <summary>
        /// Weights and biases are scaled together. A factor below 1 shrinks them, and a negative
        /// factor flips their sign.
        /// </summary>
        private void BoostWeights(float factor)
        {
            int boosted = 0;
            foreach (var layer in Layers)
            {
                foreach (var neuron in layer)
                {
                    for (int i = 0; i < neuron.Weights.Length; i++)
                        neuron.Weights[i] *= factor;
                    neuron.Bias *= factor;
                    boosted++;
                }
            }
            Console.WriteLine($"[Boost] {boosted} neurones amplifiés (×{factor:F2})");
        }

        /// <summary>
        /// Only weights are set to zero, not biases. Weights that are already zero are counted
        /// again on every later prune with a positive threshold.
        /// </summary>
        private void PruneWeights(float threshold)
        {
            int pruned = 0;
            foreach (var layer in Layers)
            {
                foreach (var neuron in layer)
                {
                    for (int i = 0; i < neuron.Weights.Length; i++)
                    {
                        if (Math.Abs(neuron.Weights[i]) < threshold)
                        {
                            neuron.Weights[i] = 0f;
                            pruned++;
                        }
                    }
                }
            }
            Console.WriteLine($"[Prune] {pruned} poids élagués (seuil: {threshold:F3})");
        }

        // ============ INSPECTION ============
        public void InspectNeuron(int layer, int neuron)
        {
            // Only the upper bounds are checked here.
            if (layer >= Layers.Count || neuron >= Layers[layer].Count)
            {
                Console.WriteLine("[Erreur] Neurone introuvable");
                return;
            }

            var n = Layers[layer][neuron];
            Console.WriteLine($"\n=== Neurone L{layer}N{neuron} ===");
            Console.WriteLine($"Flags: {n.Flags}");
            Console.WriteLine($"Activation: {n.ActivationType}");
            Console.WriteLine($"Bias: {n.Bias:F4}");
            Console.WriteLine($"Dernière entrée: {n.LastInput:F4}");
            Console.WriteLine($"Dernière sortie: {n.LastOutput:F4}");
            Console.WriteLine($"Delta: {n.Delta:F6}");
            Console.WriteLine($"Poids: [{string.Join(", ", n.Weights.Select(w => w.ToString("F4")))}]");
            Console.WriteLine($"Connexions: {n.Connections.Count}");
        }

        public void ShowArchitecture()
        {
            Console.WriteLine("\n=== Architecture Réseau ===");
            Console.WriteLine($"Taux apprentissage: {LearningRate:F4}");
            Console.WriteLine($"Époques: {Epochs}");
            Console.WriteLine($"Dernière erreur: {LastError:F6}");
            for (int i = 0; i < Layers.Count; i++)
            {
                // Both counts use HasFlag, so one neuron can be counted as active and as frozen.
                int active = Layers[i].Count(n => n.Flags.HasFlag(NeuronFlags.Active));
                int frozen = Layers[i].Count(n => n.Flags.HasFlag(NeuronFlags.Frozen));
                Console.WriteLine($"Couche {i}: {Layers[i].Count} neurones ({active} actifs, {frozen} gelés)");
            }
            Console.WriteLine();
        }

        /// <summary>
        /// An out-of-range position is ignored and nothing is printed.
        /// </summary>
        public void SetActivation(int layer, int neuron, string function)
        {
            if (layer >= Layers.Count || neuron >= Layers[layer].Count) return;
            Layers[layer][neuron].SetActivationType(function);
            Console.WriteLine($"[Modif] L{layer}N{neuron} → {function}");
        }

        public void Save(string path)
        {
            // The input width is rebuilt from the first neuron's weight count. For example, layers
            // of 3 and 1 neurons with 2 weights each give Topology [2,3,1]. Flags are written as a
            // number, which Load reads back with GetUInt32. Only the activation name is stored,
            // not the delegates.
            var data = new
            {
                LearningRate,
                Epochs,
                LastError,
                Topology = Layers.Select(l => l.Count).Prepend(Layers[0][0].Weights.Length).ToArray(),
                Layers = Layers.Select(layer => layer.Select(n => new
                {
                    n.Weights,
                    n.Flags,
                    n.ActivationType,
                    n.Bias
                }).ToList()).ToList()
            };

            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
            Console.WriteLine($"[Save] Réseau sauvegardé → {path}");
        }

        /// <summary>
        /// Returns null when the file is missing. The constructor first builds the network with
        /// random weights, then each saved neuron overwrites the one at the same position. More
        /// saved layers or neurons than the topology allows makes the indexer throw. The new
        /// network gets a fresh observer with the seed word list.
        /// </summary>
        public static NeuralNetwork Load(string path)
        {
            if (!File.Exists(path))
            {
                Console.WriteLine($"[Load] Fichier introuvable: {path}");
                return null;
            }

            var json = File.ReadAllText(path);
            var data = JsonSerializer.Deserialize<JsonElement>(json);

            var topology = data.GetProperty("Topology").EnumerateArray().Select(e => e.GetInt32()).ToArray();
            var network = new NeuralNetwork(topology, data.GetProperty("LearningRate").GetSingle());
            network.Epochs = data.GetProperty("Epochs").GetInt32();
            network.LastError = data.GetProperty("LastError").GetSingle();

            int layerIdx = 0;
            foreach (var l in data.GetProperty("Layers").EnumerateArray())
            {
                int neuronIdx = 0;
                foreach (var n in l.EnumerateArray())
                {
                    var neuron = network.Layers[layerIdx][neuronIdx];
                    neuron.Weights = n.GetProperty("Weights").EnumerateArray().Select(e => e.GetSingle()).ToArray();
                    neuron.Flags = (NeuronFlags)n.GetProperty("Flags").GetUInt32();
                    neuron.Bias = n.GetProperty("Bias").GetSingle();
                    // A null activation name falls back to sigmoid.
                    neuron.SetActivationType(n.GetProperty("ActivationType").GetString() ?? "sigmoid");
                    neuronIdx++;
                }
                layerIdx++;
            }

            // topology.Length - 1 is the number of layers that have neurons.
            Console.WriteLine($"[Load] Réseau chargé: {topology.Length - 1} couches, {network.Epochs} époques");
            return network;
        }
    }
}
