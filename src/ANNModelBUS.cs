/*
 * Trains a network with one hidden layer of sigmoid neurons by per-sample gradient descent, scores
 * each epoch on every fifth sample, and keeps the weights of the best-scoring epoch. Targets are
 * scaled into 0..1 by MinOutput and MaxOutput, and forecasts are scaled back. Both must therefore
 * be set, with MaxOutput above MinOutput, before training or predicting, including after
 * LoadModel, which restores only the weight rows. Train writes one epoch-and-error row per epoch
 * to CrossFile.
 */
using DAO;
using DTO;

namespace BUS
{
    /* A row of weights a neuron, bias last; the output neuron's row last */
    public class ANNModelBUS
    {
        private const int NumHidden = 5;
        private const int NumEpoch = 1000;
        private const double Rate = 0.5;
        private double[][] _weights;

        public string CrossFile { get; set; }
        public string ModelFile { get; set; }
        public double MaxOutput { get; set; }
        public double MinOutput { get; set; }
        public double MinError { get; set; }

        public void Train(ProcessedDataDTO data)
        {
            // Indices 4, 9, 14 and so on go to validation, so 20 samples give 16 for training and
            // 4 for validation. With fewer than five samples, validation is empty and the Average
            // below throws.
            ProcessedDataDTO training = data.Subset(i => i % 5 != 4);
            ProcessedDataDTO validation = data.Subset(i => i % 5 == 4);
            // The fixed seed gives the same starting weights on every Train call, so training is
            // repeatable.
            Random random = new Random(1);
            _weights = Enumerable.Range(0, NumHidden + 1).Select(k => Enumerable.Range(0, (k < NumHidden ? data.Inputs[0].Length : NumHidden) + 1).Select(j => random.NextDouble() - 0.5).ToArray()).ToArray();
            double[][] best = _weights;
            List<double[]> cross = new List<double[]>();
            MinError = double.MaxValue;
            for (int epoch = 0; epoch < NumEpoch; epoch++)
            {
                for (int i = 0; i < training.Inputs.Length; i++)
                {
                    double[] hidden = Hidden(training.Inputs[i]);
                    double output = Neuron(_weights[NumHidden], hidden);
                    // Example: a price of 1300 in the range 1000..1600 gives a target of 0.5. The
                    // factor output * (1 - output) is the sigmoid's slope.
                    double delta = ((training.Outputs[i] - MinOutput) / (MaxOutput - MinOutput) - output) * output * (1 - output);
                    // Hidden-layer deltas use the output row before it is updated below. Updating
                    // it first would push errors back through already-changed weights.
                    for (int k = 0; k < NumHidden; k++)
                    {
                        Update(_weights[k], training.Inputs[i], delta * _weights[NumHidden][k] * hidden[k] * (1 - hidden[k]));
                    }
                    Update(_weights[NumHidden], hidden, delta);
                }

                double error = validation.Inputs.Select((input, i) => Math.Pow(Predict(input) - validation.Outputs[i], 2)).Average();
                cross.Add(new double[] { epoch, error });
                if (error < MinError)
                {
                    MinError = error;
                    // Rows are cloned because Update changes them in place during later epochs.
                    best = _weights.Select(row => (double[])row.Clone()).ToArray();
                }
            }
            ModelFileDAO.Write(CrossFile, cross);
            _weights = best;
        }

        private static double Neuron(double[] weights, double[] inputs)
        {
            return 1 / (1 + Math.Exp(-inputs.Select((value, j) => value * weights[j]).Sum() - weights[inputs.Length]));
        }

        private static void Update(double[] weights, double[] inputs, double delta)
        {
            for (int j = 0; j < inputs.Length; j++)
            {
                weights[j] += Rate * delta * inputs[j];
            }
            weights[inputs.Length] += Rate * delta;
        }

        private double[] Hidden(double[] input)
        {
            return _weights.Take(NumHidden).Select(weights => Neuron(weights, input)).ToArray();
        }

        public double Predict(double[] input)
        {
            // The sigmoid lies strictly between 0 and 1, so forecasts stay between MinOutput and
            // MaxOutput. For example, 0.5 maps to 1300 for the range 1000..1600.
            return MinOutput + Neuron(_weights[NumHidden], Hidden(input)) * (MaxOutput - MinOutput);
        }

        public void SaveModel()
        {
            ModelFileDAO.Write(ModelFile, _weights);
        }

        public void LoadModel()
        {
            _weights = ModelFileDAO.Read(ModelFile);
        }
    }
}
