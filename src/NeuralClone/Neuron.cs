/*
 * A single neuron adds its bias to a weighted sum of its inputs and passes the result through an
 * activation function that can be swapped. It records the input sum, the output and a saturation
 * flag for the network's backward pass. The activation and its derivative are always chosen
 * together by name. Each derivative takes the neuron's output rather than its input sum, which
 * matches the network passing LastOutput to it.
 */
using System;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace NeuralClone
{
    // ============ ENUMS & DELEGATES ============
    [Flags]
    public enum NeuronFlags : uint
    {
        /// <summary>
        /// These bits combine, and neurons built with an input count start with Active | Learning,
        /// which is 5.
        /// </summary>
        Active = 1 << 0,
        Saturated = 1 << 1,
        Learning = 1 << 2,
        Frozen = 1 << 3
    }

    public delegate float ActivationFunction(float input);
    public delegate float ActivationDerivative(float output);

    // ============ NEURONE ============
    public class Neuron
    {
        [JsonIgnore]
        public ActivationFunction Activate { get; set; } = Sigmoid;
        [JsonIgnore]
        public ActivationDerivative ActivateDerivative { get; set; } = SigmoidDerivative;
        private string activationType = "sigmoid";
        /// <summary>
        /// The setter goes through SetActivationType, so setting the name also swaps both
        /// delegates. The delegates themselves are excluded from JSON.
        /// </summary>
        public string ActivationType { get => activationType; set => SetActivationType(value); }
    

        public NeuronFlags Flags { get; set; }
        public float[] Weights { get; set; } = Array.Empty<float>();
        public float Bias { get; set; }
        public float LastOutput { get; set; }
        public float LastInput { get; set; }
        public float Delta { get; set; }

        public List<Neuron> Connections { get; set; } = new();

        /// <summary>
        /// Flags starts with no bits set, so Forward returns 0 until Active is added. Weights stays
        /// empty.
        /// </summary>
        public Neuron()
        {
            Activate = Sigmoid;  // Réinitialiser
            ActivateDerivative = SigmoidDerivative;
        }

        /// <summary>
        /// Each weight and the bias start uniform in [-0.5, 0.5).
        /// </summary>
        public Neuron(int inputCount)
        {
            Weights = new float[inputCount];
            var rand = new Random();
            for (int i = 0; i < inputCount; i++)
                Weights[i] = (float)(rand.NextDouble() * 2 - 1) * 0.5f;
        
            Bias = (float)(rand.NextDouble() * 2 - 1) * 0.5f;
            Flags = NeuronFlags.Active | NeuronFlags.Learning;
            SetActivationType("sigmoid");
            Connections = new List<Neuron>();
        }

        /// <summary>
        /// An unrecognised name uses sigmoid, but ActivationType still reports the lowercased name
        /// that was given. A null name throws on ToLower.
        /// </summary>
        public void SetActivationType(string type)
        {
            activationType = type.ToLower();
            (Activate, ActivateDerivative) = activationType switch
            {
                "relu" => ((ActivationFunction)ReLU, (ActivationDerivative)ReLUDerivative),
                "tanh" => (Tanh, TanhDerivative),
                "linear" => (Linear, LinearDerivative),
                _ => (Sigmoid, SigmoidDerivative)
            };
        }

        public float Forward(float[] inputs)
        {
            // An inactive neuron returns 0 and keeps its previous LastInput and LastOutput.
            if (!Flags.HasFlag(NeuronFlags.Active))
                return 0f;

            float sum = Bias;
            // Extra inputs are ignored, and weights without a matching input add nothing.
            for (int i = 0; i < Math.Min(inputs.Length, Weights.Length); i++)
                sum += inputs[i] * Weights[i];

            LastInput = sum;
            LastOutput = Activate(sum);

            // With sigmoid, the output passes 0.99 once the sum exceeds about 4.6.
            if (Math.Abs(LastOutput) > 0.99f)
                Flags |= NeuronFlags.Saturated;
            else
                Flags &= ~NeuronFlags.Saturated;

            return LastOutput;
        }

        // ============ ACTIVATION FUNCTIONS ============
        public static float Sigmoid(float x) => 1f / (1f + MathF.Exp(-x));
        /// <summary>
        /// Takes the sigmoid output, so an output of 0.5 gives 0.5 * 0.5 = 0.25.
        /// </summary>
        public static float SigmoidDerivative(float output) => output * (1f - output);

        public static float ReLU(float x) => Math.Max(0, x);
        /// <summary>
        /// Testing the output works here because ReLU's output is positive exactly when its input
        /// is.
        /// </summary>
        public static float ReLUDerivative(float output) => output > 0 ? 1f : 0f;

        public static float Tanh(float x) => MathF.Tanh(x);
        public static float TanhDerivative(float output) => 1f - output * output;

        public static float Linear(float x) => x;
        public static float LinearDerivative(float output) => 1f;
    }
}
