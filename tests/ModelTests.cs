/*
 * Tests SOM_SVR_ANNModelBUS on synthetic two-regime prices for accuracy, save/load equality and
 * retraining. Also tests the SOM's pruning and the ANN's restoring of its best epoch.
 */
using BUS;
using DTO;
using Xunit;

public class ModelTests
{
    private static ProcessedDataDTO Data(int count, Func<int, double[]> input, Func<int, double> output)
    {
        return new ProcessedDataDTO { Inputs = Enumerable.Range(0, count).Select(input).ToArray(), Outputs = Enumerable.Range(0, count).Select(output).ToArray() };
    }

    /* The price rises with x[1] where x[0] is 0 and falls where it is 1 */
    private static ProcessedDataDTO Regimes(double level)
    {
        // i / 40 is integer division, so x[0] is 0 for the first 40 samples and 1 after that.
        // Level 1000 gives prices of 1000..1500, and level 1100 reaches 1600, the MaxOutput.
        return Data(80, i => new double[] { i / 40, i % 40 / 40.0 }, i => level + 500 * (i < 40 ? i / 40.0 : 2 - i / 40.0));
    }

    private static SOM_SVR_ANNModelBUS Model()
    {
        // Every model gets the same output range, so a loaded copy scales forecasts the same way
        // the saved one did.
        return new SOM_SVR_ANNModelBUS { ModelFile = Path.GetTempFileName(), MaxOutput = 1600, MinOutput = 1000 };
    }

    [Fact]
    public void TrainedModelForecastsNearEachClosePrice()
    {
        ProcessedDataDTO data = Regimes(1000);
        SOM_SVR_ANNModelBUS model = Model();
        model.Train(data);
        model.Predict(data);
        // Each forecast must lie within 20 of its actual price.
        Assert.All(data.Outputs, (output, i) => Assert.InRange(data.ForecastClosePrices[i], output - 20, output + 20));
    }

    [Fact]
    public void LoadedModelForecastsAsTheSavedOne()
    {
        SOM_SVR_ANNModelBUS model = Model();
        model.Train(Regimes(1000));
        model.SaveModel();
        SOM_SVR_ANNModelBUS loaded = Model();
        loaded.ModelFile = model.ModelFile;
        loaded.LoadModel();
        // Exact equality depends on the round-trip number format of the model file.
        Assert.All(Regimes(1000).Inputs, input => Assert.Equal(model.Predict(input), loaded.Predict(input)));
    }

    [Fact]
    public void SecondTrainingReplacesTheFirst()
    {
        SOM_SVR_ANNModelBUS model = Model();
        model.Train(Regimes(1000));
        model.Train(Regimes(1100));
        SOM_SVR_ANNModelBUS fresh = Model();
        fresh.Train(Regimes(1100));
        // Matching a fresh model shows that the first training leaves no state behind.
        Assert.All(Regimes(1100).Inputs, input => Assert.Equal(fresh.Predict(input), model.Predict(input)));
    }

    [Fact]
    public void SomDropsNeuronsThatWinTooFewSamples()
    {
        /* Neuron 0 starts on five far samples and wins only them, neuron 1 none */
        ProcessedDataDTO data = Data(50, i => new double[] { i < 5 ? 100 : i / 50.0 }, i => 0);
        SomTreeBUS som = new SomTreeBUS();
        som.Train(data);
        // Every surviving cluster must hold at least 10 samples.
        Assert.All(som.Cluster(data), cluster => Assert.True(cluster.Inputs.Length >= 10));
    }

    [Fact]
    public void AnnKeepsTheWeightsOfItsBestEpoch()
    {
        /* Held-out prices differ, so validation worsens as training goes on */
        ANNModelBUS ann = new ANNModelBUS { CrossFile = Path.GetTempFileName(), MaxOutput = 1600, MinOutput = 1000 };
        ann.Train(Data(20, i => new double[] { i / 20.0 }, i => i % 5 == 4 ? 1000 : 1500));
        // The validation samples 4, 9, 14 and 19 are all priced at 1000. Recomputing their mean
        // squared error matches MinError only if the restored weights are those of the best epoch.
        Assert.Equal(ann.MinError, new[] { 4, 9, 14, 19 }.Average(i => Math.Pow(ann.Predict(new double[] { i / 20.0 }) - 1000, 2)));
    }
}
