/*
 * Defines a model that trains, forecasts one input or a whole data set, and saves itself to
 * ModelFile.
 */
using DTO;

namespace BUS
{
    public interface IModelBUS
    {
        string ModelFile { get; set; }
        void Train(ProcessedDataDTO data);
        double Predict(double[] input);
        void Predict(ProcessedDataDTO data);
        void SaveModel();
        void LoadModel();
    }
}
