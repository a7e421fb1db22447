/*
 * Holds feature rows aligned with target prices. Subset keeps the pairs whose index passes the
 * test, shares the row arrays rather than copying them, and leaves ForecastClosePrices null.
 */
namespace DTO
{
    public class ProcessedDataDTO
    {
        public double[][] Inputs { get; set; }
        public double[] Outputs { get; set; }
        public double[] ForecastClosePrices { get; set; }

        public ProcessedDataDTO Subset(Func<int, bool> test)
        {
            return new ProcessedDataDTO { Inputs = Inputs.Where((input, i) => test(i)).ToArray(), Outputs = Outputs.Where((output, i) => test(i)).ToArray() };
        }
    }
}
