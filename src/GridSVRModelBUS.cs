/*
 * Fits epsilon-insensitive kernel regression by updating one coefficient at a time. C and gamma
 * are chosen by a grid search scored on every fifth sample, and the model is then refitted on all
 * data with the winning pair. Kernel reads the _gamma field, so _gamma is set before each Fit. Fit
 * stores the training inputs, which Predict and SaveModel reuse.
 */
using DAO;
using DTO;

namespace BUS
{
    /* Epsilon-SVR, kernel RBF + 1 for the bias, dual solved by coordinate descent */
    public class GridSVRModelBUS
    {
        private const double Epsilon = 0.1;
        private const int NumPass = 200;
        private double _gamma;
        private double[] _coefficients;
        private double[][] _inputs;

        public string GridSearchFile { get; set; }
        public string ModelFile { get; set; }
        public double MinError { get; set; }

        public void Train(ProcessedDataDTO data)
        {
            ProcessedDataDTO training = data.Subset(i => i % 5 != 4);
            ProcessedDataDTO validation = data.Subset(i => i % 5 == 4);
            List<double[]> grid = new List<double[]>();
            // Seven C values (2^-1..2^11) times five gamma values (2^-7..2^1) give 35 fits. Each
            // row holds C, gamma and the validation mean squared error.
            for (int logC = -1; logC <= 11; logC += 2)
            {
                for (int logGamma = -7; logGamma <= 1; logGamma += 2)
                {
                    _gamma = Math.Pow(2, logGamma);
                    Fit(training, Math.Pow(2, logC));
                    grid.Add(new double[] { Math.Pow(2, logC), _gamma, validation.Inputs.Select((input, i) => Math.Pow(Predict(input) - validation.Outputs[i], 2)).Average() });
                }
            }
            ModelFileDAO.Write(GridSearchFile, grid);

            // The stable sort breaks ties toward the earliest grid row. MinError keeps the
            // held-out score, not the score of the refit on all data.
            double[] best = grid.OrderBy(row => row[2]).First();
            MinError = best[2];
            _gamma = best[1];
            Fit(data, best[0]);
        }

        private double Kernel(double[] a, double[] b)
        {
            // The added 1 acts as a bias term and makes every diagonal entry 2, so the division in
            // Fit never hits zero.
            return Math.Exp(-_gamma * SomTreeBUS.SquaredDistance(a, b)) + 1;
        }

        private void Fit(ProcessedDataDTO data, double c)
        {
            _inputs = data.Inputs;
            double[][] kernel = _inputs.Select(a => _inputs.Select(b => Kernel(a, b)).ToArray()).ToArray();
            double[] fitted = new double[_inputs.Length];
            _coefficients = new double[_inputs.Length];
            for (int pass = 0; pass < NumPass; pass++)
            {
                for (int i = 0; i < _inputs.Length; i++)
                {
                    /* Soft-thresholded, clipped optimum of coefficient i */
                    double residual = data.Outputs[i] - fitted[i] + kernel[i][i] * _coefficients[i];
                    // Residuals within Epsilon give a coefficient of zero. For example, a residual
                    // of 1.1 with diagonal 2 gives (1.1 - 0.1) / 2 = 0.5, which is then clamped
                    // into -C..C.
                    double optimum = Math.Sign(residual) * Math.Max(Math.Abs(residual) - Epsilon, 0) / kernel[i][i];
                    double step = Math.Clamp(optimum, -c, c) - _coefficients[i];
                    _coefficients[i] += step;
                    // Keeps fitted[j], the current prediction for sample j, in step with the
                    // change. The kernel is symmetric, so row i serves as column i.
                    for (int j = 0; j < _inputs.Length; j++)
                    {
                        fitted[j] += step * kernel[i][j];
                    }
                }
            }
        }

        public double Predict(double[] input)
        {
            return _inputs.Select((sample, j) => _coefficients[j] * Kernel(input, sample)).Sum();
        }

        public void SaveModel()
        {
            // The file holds gamma on the first line, the coefficients on the second, and then one
            // line per training input. LoadModel reads it back in that order.
            ModelFileDAO.Write(ModelFile, new[] { new[] { _gamma }, _coefficients }.Concat(_inputs));
        }

        public void LoadModel()
        {
            double[][] rows = ModelFileDAO.Read(ModelFile);
            _gamma = rows[0][0];
            _coefficients = rows[1];
            _inputs = rows.Skip(2).ToArray();
        }
    }
}
