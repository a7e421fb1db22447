/*
 * Builds a hybrid forecaster. A SOM tree splits the training data into clusters. For each cluster,
 * a grid-searched SVR model and an ANN model are both trained, and whichever reports the lower
 * MinError becomes that cluster's expert. Prediction sends each input through the SOM to its
 * cluster and asks only that cluster's expert. The three lists are parallel and indexed by cluster
 * id. ModelFile serves as a directory, and MaxOutput and MinOutput must be set before Train or
 * LoadModel because they are copied into each ANN at that point.
 */
using System.Collections.Generic;
using DTO;
using DAO;

namespace BUS
{
    public class SOM_SVR_ANNModelBUS : IModelBUS
    {
        private string _modelFile;
        private double _minError = double.MaxValue;
        private double _maxOutput;
        private double _minOutput;

        private SomTreeBUS _somTree = new SomTreeBUS();
        private List<GridSVRModelBUS> _gridSvrs = new List<GridSVRModelBUS>();
        private List<ANNModelBUS> _anns = new List<ANNModelBUS>();
        /// <summary>
        /// One entry per cluster, either "ANN" or "GridSVR", at the same index as that cluster's
        /// models in _gridSvrs and _anns.
        /// </summary>
        private List<string> _experts = new List<string>();

        public SOM_SVR_ANNModelBUS()
        {
        }
        public string ModelFile
        {
            get
            {
                return _modelFile;
            }
            set
            {
                _modelFile = value;
            }
        }

        public double MinError
        {
            get
            {
                return _minError;
            }
            set
            {
                _minError = value;
            }
        }

        public SomTreeBUS SomTree
        {
            get
            {
                return _somTree;
            }
            set
            {
                _somTree = value;
            }
        }

        public List<GridSVRModelBUS> GridSvrs
        {
            get
            {
                return _gridSvrs;
            }
            set
            {
                _gridSvrs = value;
            }
        }

        public List<ANNModelBUS> Anns
        {
            get
            {
                return _anns;
            }
            set
            {
                _anns = value;
            }
        }
        public double MaxOutput
        {
            get
            {
                return _maxOutput;
            }
            set
            {
                _maxOutput = value;
            }
        }

        public double MinOutput
        {
            get
            {
                return _minOutput;
            }
            set
            {
                _minOutput = value;
            }
        }

        public void Train(ProcessedDataDTO data)
        {
            // Recreating the lists keeps a retrain from appending after an earlier run's models,
            // which would shift every index away from its cluster id.
            _gridSvrs = new List<GridSVRModelBUS>();
            _anns = new List<ANNModelBUS>();
            _experts = new List<string>();
            /* Train som */
            _somTree.Train(data);
            /* Cluster data with trained som */
            ProcessedDataDTO[] clusters = _somTree.Cluster(data);

            for (int i = 0; i < clusters.Length; i++)
            {
                /* train gridSVR model */
                GridSVRModelBUS gridSVR = new GridSVRModelBUS();
                // Each cluster gets its own files under the ModelFile directory, so cluster 2 uses
                // GridSVR_Model_Cluster2.txt. LoadModel rebuilds these exact names.
                gridSVR.GridSearchFile = _modelFile + @"\GridSVR_GridSearch_Cluster" + i + ".txt";
                gridSVR.ModelFile = _modelFile + @"\GridSVR_Model_Cluster" + i + ".txt";
                gridSVR.Train(clusters[i]);
                _gridSvrs.Add(gridSVR);

                /* train ann model */
                ANNModelBUS ann = new ANNModelBUS();
                ann.CrossFile = _modelFile + @"\ANN_Cross_Cluster" + i + ".txt";
                ann.ModelFile = _modelFile + @"\ANN_Model_Cluster" + i + ".txt";
                /* normalize output */
                ann.MaxOutput = _maxOutput;
                ann.MinOutput = _minOutput;

                ann.Train(clusters[i]);
                _anns.Add(ann);

                // The comparison is strict, so a tie goes to GridSVR: errors of 0.05 and 0.05
                // select "GridSVR".
                string expert = ann.MinError < gridSVR.MinError ? "ANN" : "GridSVR";
                _experts.Add(expert);
            }


        }

        /// <summary>
        /// The cluster id from the SOM indexes both _experts and the chosen model list. An id
        /// beyond the trained cluster count throws ArgumentOutOfRangeException.
        /// </summary>
        public double Predict(double[] input)
        {
            //clustering for input
            int clusterId = _somTree.Cluster(input);
            double output;
            //predict by expert model
            if (_experts[clusterId] == "ANN")
            {
                output = _anns[clusterId].Predict(input);
            }
            else
            {
                output = _gridSvrs[clusterId].Predict(input);
            }

            return output;
        }

        /// <summary>
        /// Replaces ForecastClosePrices with one forecast per row of Inputs. With zero rows, it
        /// becomes an empty array.
        /// </summary>
        public void Predict(ProcessedDataDTO data)
        {
            /* predict testing data */
            int numSample = data.Inputs.Length;
            data.ForecastClosePrices = new double[numSample];
            for (int i = 0; i < numSample; i++)
            {
                data.ForecastClosePrices[i] = Predict(data.Inputs[i]);
            }
        }

        /// <summary>
        /// Loops over the SOM's NumCluster, so the SOM must report exactly as many clusters as the
        /// model lists hold.
        /// </summary>
        public void SaveModel()
        {
            _somTree.ModelFile = _modelFile + @"\SomTreeModel.txt";
            _somTree.SaveModel();

            for (int i = 0; i < _somTree.NumCluster; i++)
            {
                _gridSvrs[i].SaveModel();
                _anns[i].SaveModel();
            }

            System.IO.StreamWriter sw = new System.IO.StreamWriter(_modelFile + @"\Experts.txt");
            // Joins the experts into one space-separated line, such as "ANN GridSVR ANN" for three
            // clusters. With no clusters, index 0 throws.
            string line = _experts[0];
            for (int i = 1; i < _experts.Count; i++)
            {
                line += " " + _experts[i];
            }

            sw.WriteLine(line);

            sw.Close();

        }

        /// <summary>
        /// Reads the layout that SaveModel writes. The grid-search and cross-validation file paths
        /// are not set here, since only the saved models are read back.
        /// </summary>
        public void LoadModel()
        {
            _somTree.ModelFile = _modelFile + @"\SomTreeModel.txt";
            _somTree.LoadModel();

            _gridSvrs = new List<GridSVRModelBUS>();
            _anns = new List<ANNModelBUS>();
            for (int i = 0; i < _somTree.NumCluster; i++)
            {
                GridSVRModelBUS gridSVR = new GridSVRModelBUS();
                gridSVR.ModelFile = _modelFile + @"\GridSVR_Model_Cluster" + i + ".txt";
                gridSVR.LoadModel();
                _gridSvrs.Add(gridSVR);

                ANNModelBUS ann = new ANNModelBUS();
                ann.ModelFile = _modelFile + @"\ANN_Model_Cluster" + i + ".txt";

                // MaxOutput and MinOutput must already hold the training-time range, because the
                // range is copied in before ann.LoadModel.
                ann.MaxOutput = _maxOutput;
                ann.MinOutput = _minOutput;

                ann.LoadModel();
                _anns.Add(ann);
            }

            _experts = new List<string>();
            System.IO.StreamReader sr = new System.IO.StreamReader(_modelFile + @"\Experts.txt");
            string line = sr.ReadLine();
            // Splitting on single spaces undoes the join in SaveModel, which holds because neither
            // expert name contains a space.
            string[] strs = line.Split(' ');
            for (int i = 0; i < strs.Length; i++)
            {
                _experts.Add(strs[i]);
            }
            sr.Close();
        }
    }
}
