/*
 * Clusters inputs with a self-organizing map of four neurons on a chain, where each sample belongs
 * to its nearest neuron. After fitting, Train drops neurons that win too few samples.
 * SquaredDistance is also used by the SVR kernel.
 */
using DAO;
using DTO;

namespace BUS
{
    public class SomTreeBUS
    {
        private const int NumNeuron = 4;
        private const int NumEpoch = 100;
        private const int MinSample = 10;
        private double[][] _neurons;

        public string ModelFile { get; set; }

        public int NumCluster => _neurons.Length;

        public static double SquaredDistance(double[] a, double[] b)
        {
            return a.Select((value, j) => (value - b[j]) * (value - b[j])).Sum();
        }

        public void Train(ProcessedDataDTO data)
        {
            // Neurons start as copies of the samples at indices 0, n/4, n/2 and 3n/4 (0, 12, 25
            // and 37 for 50 samples). They are cloned so that training leaves the data untouched.
            _neurons = Enumerable.Range(0, NumNeuron).Select(k => (double[])data.Inputs[k * data.Inputs.Length / NumNeuron].Clone()).ToArray();
            for (int epoch = 0; epoch < NumEpoch; epoch++)
            {
                // The rate falls linearly from 0.5 to 0.005 and the radius from 2 to 0.02, so late
                // epochs move almost only the winner.
                double rate = 0.5 - 0.5 * epoch / NumEpoch;
                double radius = NumNeuron * rate;
                foreach (double[] input in data.Inputs)
                {
                    /* Pull the winner, and its neighbours on the chain by less */
                    int winner = Cluster(input);
                    for (int k = 0; k < NumNeuron; k++)
                    {
                        // At rate 0.5 and radius 2, a neighbour one step away gets a pull of 0.5 *
                        // exp(-1/8) ≈ 0.44.
                        double pull = rate * Math.Exp(-(k - winner) * (k - winner) / (2 * radius * radius));
                        for (int j = 0; j < input.Length; j++)
                        {
                            _neurons[k][j] += pull * (input[j] - _neurons[k][j]);
                        }
                    }
                }
            }

            /* Drop the neurons that win too few samples, keeping the strongest */
            int[] wins = Cluster(data).Select(cluster => cluster.Inputs.Length).ToArray();
            // The threshold is 10, or the largest win count if that is lower, so at least one
            // neuron survives. Surviving neurons are renumbered.
            _neurons = _neurons.Where((neuron, k) => wins[k] >= Math.Min(MinSample, wins.Max())).ToArray();
        }

        public int Cluster(double[] input)
        {
            // Ties go to the lowest index, because OrderBy is stable.
            return Enumerable.Range(0, _neurons.Length).OrderBy(k => SquaredDistance(input, _neurons[k])).First();
        }

        public ProcessedDataDTO[] Cluster(ProcessedDataDTO data)
        {
            return Enumerable.Range(0, NumCluster).Select(k => data.Subset(i => Cluster(data.Inputs[i]) == k)).ToArray();
        }

        public void SaveModel()
        {
            ModelFileDAO.Write(ModelFile, _neurons);
        }

        public void LoadModel()
        {
            _neurons = ModelFileDAO.Read(ModelFile);
        }
    }
}
