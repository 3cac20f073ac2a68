using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace KeyStroke.Core
{
    /// <summary>
    /// Holds per-user mean and deviation profiles built from stored samples and a score matrix of
    /// distances from every sample to every user's mean, used for verification, identification and
    /// error-rate statistics.
    /// </summary>
    public class KeyStrokeManagement
    {
        /// <summary>
        /// Number of stored samples read per user in robustness mode; the rest of the _nbVectors
        /// slots are filled with generated samples.
        /// </summary>
        private readonly int _keepVectorsCount;
        /// <summary>
        /// Enroll count given at construction, taken back by a normal run after a robustness run.
        /// </summary>
        private readonly int _enrollVectorsCount;
        private readonly Dictionary<long, string> _users;
        private readonly DataBase _database;
        private int _alterationPower;
        private Vector[] _meansVectors;
        private int _nbEnrollVectors;
        private int _nbTestVectors;
        private int _usersCount;
        private int _nbVectors;
        private Vector[] _stdVectors;
        private Hashtable _usersIndex;
        /// <summary>
        /// Rows are samples (row = sampleOwner * _nbVectors + sampleIndex), columns are the user
        /// whose mean is compared; each cell is a distance, lower meaning closer.
        /// </summary>
        private double[,] _matrix;
        /// <summary>
        /// Indexed [userIndex, sampleIndex]; the first _nbEnrollVectors samples build the mean, the
        /// samples from GetFirstTestVectorPosition() on feed the statistics.
        /// </summary>
        private Vector[,] _vectors;

        // For gui
        public List<Vector> GeneratedVectors { get; set; }

        private bool _normalization = true;
        private double _idealThreshold = 0.5;

        /// <summary>
        /// Creae a new keystroke manager
        /// </summary>
        /// <param name="users"></param>
        /// <param name="enroll"></param>
        public KeyStrokeManagement(Dictionary<long, string> users, int enroll)
        {
            _database = DataBase.Instance;
            _users = users;
            _nbEnrollVectors = enroll;
            _enrollVectorsCount = enroll;
            _keepVectorsCount = 10;
            _alterationPower = 100;
        }

        /// <summary>
        /// Creae a new keystroke manager
        /// </summary>
        /// <param name="users"></param>
        public KeyStrokeManagement(Dictionary<long, string> users)
        {
            _database = DataBase.Instance;
            _users = users;
            _nbEnrollVectors = 5;
            _enrollVectorsCount = 5;
            _keepVectorsCount = 5;
            _alterationPower = 100;
        }

        /// <summary>
        /// Get user second index
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        int GetIndexForUser(long userId)
        {
            // Only users present in _users when ReadVectors last ran have an entry; an unknown id
            // makes the unboxing cast throw.
            return (int)_usersIndex[userId];
        }

        /// <summary>
        /// Test samples are the last _nbTestVectors slots, after the enroll ones, e.g. 15 vectors
        /// with 10 test start at index 5.
        /// </summary>
        int GetFirstTestVectorPosition()
        {
            return _nbVectors - _nbTestVectors;
        }

        /// <summary>
        /// Set the noise power
        /// </summary>
        public int AlterationPower
        {
            set { _alterationPower = value; }
        }

        /// <summary>
        /// Use normalization or not
        /// </summary>
        public bool Normalization
        {
            get { return _normalization; }
            set { _normalization = value; }
        }

        /// <summary>
        /// Init data (vectors, mean vectors, matrix score)
        /// </summary> 
        /// <returns></returns>
        public string ComputeData()
        {
            return ComputeData(false, -1);
        }

        /// <summary>
        /// Init data (vectors, mean vectors, matrix score)
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public string ComputeData(long userId)
        {
            return ComputeData(false, userId);
        }

        /// <summary>
        /// Init data (vectors, mean vectors, matrix score)
        /// </summary> 
        /// <param name="testRobustness"></param>
        /// <param name="userId"></param> 
        /// <returns></returns>
        public string ComputeData(bool testRobustness, long userId)
        {
            var report = new StringBuilder();

            _usersCount = _users.Count;
            if (_usersCount <= 0)
                return "No user matches the requirements !\r\n";

            if (testRobustness)
            {
                // Robustness mode uses fixed sizes: 15 slots, of which _keepVectorsCount are read
                // and the rest generated from the mean and deviation.
                _nbVectors = 15;
                _nbTestVectors = 10;
                _nbEnrollVectors = 5;
            }
            else
            {
                _nbEnrollVectors = _enrollVectorsCount;

                //We need to uses the minimum possible !
                _nbVectors = userId == -1 ? _database.GetMinimumNumberOfKeystrokes(_nbEnrollVectors) : _nbEnrollVectors;

                //Count test vectors
                _nbTestVectors = _nbVectors - _nbEnrollVectors;

                // With a single user _nbVectors equals _nbEnrollVectors, so this test is false and
                // the message is not returned.
                if (userId != -1 && _nbEnrollVectors < _nbVectors)
                    return "They are not enough enroll vectors !\r\n";
            }

            report.Append("Nb users : " + _usersCount + "\r\n\r\n");
            report.Append("For each users :\r\n");
            report.Append("  Nb vectors : " + _nbVectors + "\r\n");
            report.Append("  Nb enrol vectors : " + _nbEnrollVectors + "\r\n");
            report.Append("  Nb test vectors : " + _nbTestVectors + "\r\n");

            if (testRobustness)
            {
                report.Append("\r\n" + _keepVectorsCount + " Read vectors \r\n");
                report.Append(_nbVectors - _keepVectorsCount + " Generated  vectors \r\n");
            }

            // All buffers are reallocated on every call, so earlier scores and profiles are
            // discarded.
            _vectors = new Vector[_usersCount, _nbVectors];
            _matrix = new double[_usersCount * _nbVectors, _usersCount];
            _meansVectors = new Vector[_usersCount];
            _stdVectors = new Vector[_usersCount];
            _usersIndex = new Hashtable();

            ReadVectors(testRobustness, userId);

            // The score matrix is only filled when all users are processed; after a single-user
            // run the statistics methods read an all-zero matrix.
            if (userId == -1)
                ComputeMatrix();

            return report.ToString();
        }

        /// <summary>
        /// Compute score vectors for each vectors of each user
        /// </summary>
        void ComputeMatrix()
        {
            for (int i = 0; i < _usersCount; ++i)
                for (int j = 0; j < _usersCount; ++j)
                    for (int k = 0; k < _nbVectors; ++k)
                    {
                        // Users skipped for lacking samples leave null cells here, and GetScore
                        // turns them into double.MaxValue.
                        var v = _vectors[j, k];
                        _matrix[j * _nbVectors + k, i] = GetScore(i, v);
                    }

        }

        /// <summary>
        /// Compute mean and stddev vectors for each enroll vector from DB and each genreated users (only for test robustness)
        /// </summary>   
        /// <param name="testRobustness"></param>
        /// <param name="userId"></param>
        void ReadVectors(bool testRobustness, long userId)
        {
            int index = 0;
            GeneratedVectors = new List<Vector>();
            foreach (var id in _users)
            {
                // The index is recorded before any skip so that it stays aligned with the
                // enumeration order of _users, which Identify relies on.
                _usersIndex[id.Key] = index;

                if (userId != -1 && userId != id.Key)
                {
                    index++;
                    continue;
                }

                var dataSet = _database.GetVectorsFromUser(id.Key, _nbVectors);

                if (dataSet.Count == 0)
                    throw new Exception("ERROR: there is no valid vector in database !");

                // When all users are loaded, a user with too few samples (fewer than are read in
                // robustness mode) keeps an index but gets no mean, so they never score below
                // double.MaxValue and the statistics leave them out.
                if (dataSet.Count < (testRobustness ? _keepVectorsCount : _nbVectors))
                {
                    //If it's not a user selection, just ignore the user
                    if (userId != -1)
                        throw new Exception("ERROR: the user selected needs more enrollement vectors !");

                    index++;
                    continue;
                }

                Vector vm = null;
                Vector vs = null;

                // In robustness mode only the first _keepVectorsCount stored samples are read;
                // generated ones fill the remaining slots below.
                int c = testRobustness ? _keepVectorsCount : dataSet.Count;

                for (int i = 0; i < c; i++)
                {
                    var data = dataSet[i];

                    Vector v = new Vector(data["vector"]);

                    Vector vsquare = new Vector(v);
                    vsquare.Square();

                    // Sums of values and squared values over the enroll samples only; later
                    // samples are stored but not averaged.
                    if (i == 0)
                    {
                        vm = new Vector(v);
                        vs = new Vector(vsquare);
                    }
                    else if (i < _nbEnrollVectors)
                    {
                        vm.Add(v);
                        vs.Add(vsquare);
                    }

                    // Normalization happens after accumulation, so the mean and deviation are
                    // computed on raw timings.
                    if (_normalization)
                        v.Normalize();

                    _vectors[index, i] = v;
                }

                // Divides by the enroll count even if fewer samples were read, which would shrink
                // the mean.
                vm.Divide(_nbEnrollVectors);
                vs.Divide(_nbEnrollVectors);

                // Standard deviation as sqrt(E[x²] - E[x]²), e.g. values 2 and 4 give sqrt(10 - 9)
                // = 1.
                var sigma = new Vector(vs);
                var vmsquare = new Vector(vm);
                vmsquare.Square();
                sigma.Substract(vmsquare);
                sigma.Squareroot();

                if (testRobustness)
                {
                    // Each synthetic sample is the raw mean perturbed according to sigma and the
                    // alteration power, then normalized like real samples.
                    for (int i = 0; i < (_nbVectors - _keepVectorsCount); i++)
                    {
                        var v = new Vector(vm);
                        v.Alterate(_alterationPower, sigma);

                        if (_normalization)
                            v.Normalize();

                        _vectors[index, i + _keepVectorsCount] = v;

                        GeneratedVectors.Add(v);
                    }
                }

                // The mean is normalized last so that it is still raw when it seeds the generated
                // samples above.
                if (_normalization)
                    vm.Normalize();

                _meansVectors[index] = vm;
                _stdVectors[index] = sigma;
                index++;
            }
        }

        /// <summary>
        /// Distance function
        /// </summary>
        /// <param name="userIndex"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public double GetScore(long userIndex, Vector data)
        {
            int u = (int)userIndex;
            // A missing profile or sample yields the largest distance, so it is never accepted and
            // never wins identification.
            if (data == null || _meansVectors[u] == null)
                return double.MaxValue;

            return Vector.Distance(data, _meansVectors[u]);
        }

         
        /// <summary>
        /// Verify
        /// </summary>
        /// <param name="userId">Id from database</param>
        /// <param name="datas"></param>
        /// <returns></returns>
        public double Verify(long userId, Vector datas)
        {
            // Normalizes the caller's vector in place when normalization is on.
            if (_normalization)
                datas.Normalize();

            return GetScore(GetIndexForUser(userId), datas);
        }


        /// <summary>
        /// Identify the user
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public long Identify(Vector datas)
        {
            if (_normalization)
                datas.Normalize();

            // If every score is double.MaxValue the first user is returned by default.
            int position = 0;

            var distance = double.MaxValue;

            for (int i = 0; i < _meansVectors.Length; i++)
            {
                var dist = GetScore(i, datas);
                if (dist < distance)
                {
                    position = i;
                    distance = dist;
                }
            }

            //Get the 'hashtable' id
            int index = 0;
            long realId = 0;
            // Maps the winning position back to an id by walking _users in the same order
            // ReadVectors used to assign indices.
            foreach (var user in _users)
                if (index == position)
                {
                    realId = user.Key;
                    break;
                }
                else
                    index++;

            return realId;
        }

        /// <summary>
        /// Facteur equal error rate
        /// </summary>
        /// <returns></returns>
        public double IdealThreshold()
        {
            return _idealThreshold;
        }

        /// <summary>
        /// Threshold property for gui
        /// </summary>
        public double Threshold { get; set; }

      
        /// <summary>
        /// Return the false accepance average rate for all users with the given treshold
        /// </summary>
        /// <param name="threshold"></param>
        /// <returns></returns>
        public double GetFar(double threshold)
        {
            return GetFar(threshold, -1);
        }

        /// <summary>
        /// Return the false accepance for an user (if -1 return the average rate for all users)
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public double GetFar(double threshold, long user)
        {
            // Counts impostor attempts: test samples of every other user scored against user i's
            // mean, accepted when the distance is at or below the threshold.
            int t = GetFirstTestVectorPosition();
            int numFAR = 0;
            int totalFAR = 0;
            for (int i = 0; i < _usersCount; ++i)
                if ((user == -1 || user == i) && _meansVectors[i] != null)
                    for (int j = 0; j < _usersCount; ++j)
                        if (j != i && _meansVectors[j] != null)
                            for (int k = t; k < _nbVectors; ++k)
                            {
                                totalFAR++;
                                if (_matrix[j * _nbVectors + k, i] <= threshold)
                                    numFAR++;
                            }

            // When nothing is counted (a single user, or no test samples) this is 0/0 and returns
            // NaN.
            return (double)numFAR / totalFAR;
        }



        /// <summary>
        /// Return the false rejected average rate for all users with the given treshold
        /// </summary>
        /// <param name="threshold"></param>
        /// <returns></returns>
        public double GetFrr(double threshold)
        {
            return GetFrr(threshold, -1);
        }

        /// <summary>
        /// Return the false rejected average rate for one user with the given treshold (if -1 return the average rate for all users)
        /// </summary>
        /// <param name="threshold"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public double GetFrr(double threshold, long user)
        {
            int numFRR = 0;
            int totalFRR = 0;
            int t = GetFirstTestVectorPosition();

            // Counts genuine attempts: user i's own test samples rejected when their distance
            // exceeds the threshold.
            for (int i = 0; i < _usersCount; ++i)
                if ((user == -1 || i == user) && _meansVectors[i] != null)
                    for (int j = 0; j < _usersCount; ++j)
                        if (j == i)
                            for (int k = t; k < _nbVectors; ++k)
                            {
                                totalFRR++;
                                if (_matrix[j * _nbVectors + k, i] > threshold)
                                    numFRR++;
                            }

            // NaN when there are no test samples, e.g. when _nbVectors equals _nbEnrollVectors.
            return (double)numFRR / totalFRR;
        }

        /// <summary>
        /// Get all computed treshold values
        /// </summary>
        /// <returns></returns>
        public List<double> GetTresholdValues()
        {
            List<double> values = new List<double>();

            foreach (double val in _matrix)
            {
                // The Contains check makes this quadratic in the number of cells; exact
                // duplicate distances are listed once.
                if (!values.Contains(val))
                    values.Add(val);
            }
            return values;
        }

        /// <summary>
        /// Get the minimum value from the computed treshold values
        /// </summary>
        /// <returns></returns>
        public double GetTresholdMinValue()
        {
            double minVal = Double.MaxValue;

            foreach (double val in _matrix)
            {
                if (minVal > val)
                    minVal = val;
            }

            return minVal;
        }

        /// <summary>
        /// Get the maximum value from the computed treshold values
        /// </summary>
        /// <returns></returns>
        public double GetTresholdMaxValue()
        {
            double maxVal = Double.MinValue;

            foreach (double val in _matrix)
            {
                // Cells of skipped users hold double.MaxValue and are not scores.
                if (maxVal < val && val < double.MaxValue)
                    maxVal = val;
            }

            return maxVal;
        }

        /// <summary>
        /// Frequency of the same user accepted vector with the given treshold
        /// </summary>
        /// <param name="ba"></param>
        /// <param name="bb"></param>
        /// <returns></returns>
        public double GetFrequencyTresholdIntraclass(double ba, double bb)
        {
            int numFRR = 0;
            int totalFRR = 0;
            int t = GetFirstTestVectorPosition();

            for (int i = 0; i < _usersCount; ++i)
                for (int j = 0; j < _usersCount; ++j)
                    for (int k = t; k < _nbVectors; ++k)
                        if (j == i && _meansVectors[i] != null)
                        {
                            totalFRR++;
                            // Bucket is half-open [ba, bb), so a value on a boundary counts only
                            // in the upper bucket.
                            if (_matrix[j * _nbVectors + k, i] >= ba && _matrix[j * _nbVectors + k, i] < bb)
                                numFRR++;
                        }

            return (double)numFRR / totalFRR;
        }

        /// <summary>
        /// Frequency of the others users accepted vector with the given treshold
        /// </summary>
        /// <param name="ba"></param>
        /// <param name="bb"></param>
        /// <returns></returns>
        public double GetFrequencyTresholdInterclass(double ba, double bb)
        {
            int t = GetFirstTestVectorPosition();
            int numFAR = 0;
            int totalFAR = 0;
            for (int i = 0; i < _usersCount; ++i)
                for (int j = 0; j < _usersCount; ++j)
                    if (j != i && _meansVectors[i] != null && _meansVectors[j] != null)
                        for (int k = t; k < _nbVectors; ++k)
                        {
                            totalFAR++;
                            if (_matrix[j * _nbVectors + k, i] >= ba && _matrix[j * _nbVectors + k, i] < bb)
                                numFAR++;
                        }

            return (double)numFAR / totalFAR;
        }

        /// <summary>
        /// Frequency of accepted vectors with the given treshold
        /// </summary>
        /// <param name="threshold"></param>
        /// <returns></returns>
        public double GetFrequencyThreshold(double threshold)
        {
            int t = GetFirstTestVectorPosition();
            
            int numVectors = 0;
            int totalVectors = 0;
            
            for (int i = 0; i < _usersCount; ++i)
                for (int j = t; j < _nbVectors; ++j)
                    for (int k = 0; k < _usersCount; ++k)
                        for (int l = t; l < _nbVectors; ++l)
                        {
                            totalVectors++;
                            if (_matrix[i * _nbVectors + j, k].Equals(threshold))
                                numVectors++;
                        }

            return (double)numVectors / totalVectors;
        }

        /// <summary>
        /// Get the inter class distribution
        /// </summary>
        /// <param name="elementCount"></param>
        /// <returns></returns>
        public List<KeyValuePair<double, double>> GetInterDistribution(int elementCount)
        {
            double minTresValue = GetTresholdMinValue();
            double maxTresValue = GetTresholdMaxValue();

            // Bucket width is (max - min) / elementCount, e.g. min 0, max 10 and 5 elements give a
            // width of 2.
            double tlast = minTresValue;

            List<KeyValuePair<double, double>> distribution = new List<KeyValuePair<double, double>>();

            for (int i = 0; i < elementCount; ++i)
            {
                // Each bucket runs from tlast up to t and is keyed by tlast; the last one reaches
                // past max so that max itself is counted.
                double t = i + 1 < elementCount ? minTresValue + (i + 1) * (maxTresValue - minTresValue) / elementCount : double.MaxValue;
                double f = GetFrequencyTresholdInterclass(tlast, t);
                distribution.Add(new KeyValuePair<double, double>(tlast, f));
                tlast = t;
            }

            return distribution;
        }

        /// <summary>
        /// Get the intra class distribution
        /// </summary>
        /// <param name="elementCount"></param>
        /// <returns></returns>
        public List<KeyValuePair<double, double>> GetIntraDistribution(int elementCount)
        {
            double minTresValue = GetTresholdMinValue();
            double maxTresValue = GetTresholdMaxValue();

            List<KeyValuePair<double, double>> distribution = new List<KeyValuePair<double, double>>();

            // Same bucket layout as GetInterDistribution so both curves can be drawn on one axis.
            double tlast = minTresValue;

            for (int i = 0; i < elementCount; ++i)
            {
                double t = i + 1 < elementCount ? minTresValue + (i + 1) * (maxTresValue - minTresValue) / elementCount : double.MaxValue;
                double f = GetFrequencyTresholdIntraclass(tlast, t);
                distribution.Add(new KeyValuePair<double, double>(tlast, f));
                tlast = t;
            }

            return distribution;
        }

        /// <summary>
        /// Compute FAR, FRR and EER between the minimum and maximum treshold computed for all users
        /// </summary>
        /// <param name="thresholdMin">Threshold minimum</param>
        /// <param name="thresholdMax">Threshold maximum</param>
        /// <param name="stepCount">Number of test steps</param>
        /// <param name="eer"></param>
        /// <param name="farPairs"></param>
        /// <param name="frrPairs"></param>
        /// <param name="rocPairs"></param>
        /// <param name="xyPairs"></param>
        public void ComputeAverageFarFrrRoc(double thresholdMin, double thresholdMax, int stepCount,
            out double eer,
            out List<KeyValuePair<double, double>> farPairs,
            out List<KeyValuePair<double, double>> frrPairs,
            out List<KeyValuePair<double, double>> rocPairs,
            out List<KeyValuePair<double, double>> xyPairs)
        {
            // Sweeps stepCount thresholds from thresholdMin upward in equal steps; thresholdMax
            // itself is never evaluated.
            double step = thresholdMin;
            double dist = double.MaxValue;
            eer = double.MaxValue;

            farPairs = new List<KeyValuePair<double, double>>();
            frrPairs = new List<KeyValuePair<double, double>>();
            rocPairs = new List<KeyValuePair<double, double>>();

            xyPairs = new List<KeyValuePair<double, double>> { new KeyValuePair<double, double>(0, 0) };

            for (int eerStep = 0; eerStep < stepCount; ++eerStep)
            {

                var currentFar = GetFar(step);
                var currentFrr = GetFrr(step);

                // EER is taken at the step where FAR and FRR are closest, as their average, e.g.
                // FAR 0.1 and FRR 0.14 give 0.12.
                if (Math.Abs(currentFar - currentFrr) < dist)
                {
                    dist = Math.Abs(currentFar - currentFrr);
                    eer = (currentFar + currentFrr) / 2;
                }

                farPairs.Add(new KeyValuePair<double, double>(step, currentFar));
                frrPairs.Add(new KeyValuePair<double, double>(step, currentFrr));
                rocPairs.Add(new KeyValuePair<double, double>(currentFar, currentFrr));
                // Points on the diagonal for drawing the EER reference line, starting from the
                // origin added above.
                xyPairs.Add(new KeyValuePair<double, double>(Math.Max(currentFar, currentFrr), Math.Max(currentFar, currentFrr)));
                step += (thresholdMax - thresholdMin) / stepCount;
            }
        }

        /// <summary>
        /// Compute FAR, FRR and EER between the minimum and maximum treshold computed for one user
        /// </summary>
        /// <param name="thresholdMin">Threshold minimum</param>
        /// <param name="thresholdMax">Threshold maximum</param>
        /// <param name="stepCount">Number of test steps</param>
        /// <param name="userPosition"></param>
        /// <param name="eerUser"></param>
        /// <param name="farUserPairs"></param>
        /// <param name="frrUserPairs"></param>
        /// <param name="rocUserPairs"></param>
        public void ComputeUserFarFrrRoc(double thresholdMin, double thresholdMax, int stepCount, long userPosition,
            out double eerUser,
            out List<KeyValuePair<double, double>> farUserPairs,
            out List<KeyValuePair<double, double>> frrUserPairs,
            out List<KeyValuePair<double, double>> rocUserPairs)
        {
            double step = thresholdMin;
            double dist = double.MaxValue;
            eerUser = double.MaxValue;

            farUserPairs = new List<KeyValuePair<double, double>>();
            frrUserPairs = new List<KeyValuePair<double, double>>();
            rocUserPairs = new List<KeyValuePair<double, double>>();

            for (int eerStep = 0; eerStep < stepCount; ++eerStep)
            {
                // userPosition is the matrix position of the user, not the database id.
                var currentFar = GetFar(step, userPosition);
                var currentFrr = GetFrr(step, userPosition);

                if (Math.Abs(currentFar - currentFrr) < dist)
                {
                    dist = Math.Abs(currentFar - currentFrr);
                    eerUser = (currentFar + currentFrr) / 2;
                }

                farUserPairs.Add(new KeyValuePair<double, double>(step, currentFar));
                frrUserPairs.Add(new KeyValuePair<double, double>(step, currentFrr));
                rocUserPairs.Add(new KeyValuePair<double, double>(currentFar, currentFrr));
                step += (thresholdMax - thresholdMin) / stepCount;
            }
        }
    }
}
