/*
 * Holds a list of doubles, parsed from a space-separated string or copied from another vector, and
 * changes it in place through element-wise arithmetic. Add, Substract and Distance use only the
 * leading indices both vectors share. GetMeanVector averages vectors by chaining the copy
 * constructor, Add and Divide. Alterate randomly shifts elements using one static Random shared by
 * all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KeyStroke.Core.Linq;

namespace KeyStroke.Core
{
    public class Vector
    {
        private static readonly Random RandomNumber = new Random();
        /// <summary>
        /// Set once from the list's count; no method here resizes the list.
        /// </summary>
        public readonly int Size;
        private readonly List<double> _data;

        public Vector(String values)
        {
            _data = values.Split(' ').ToDouble();
            Size = _data.Count;
        }

        public Vector(Vector v)
        {
            _data = new List<double>(v.Data);
            Size = _data.Count;
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes made through it alter this vector.
        /// </summary>
        public List<double> Data
        {
            get { return _data; }
        }

        public void Add(Vector v)
        {
            // Example: sizes 3 and 5 add only indices 0 to 2, leaving the rest of this vector
            // unchanged.
            var max = Math.Min(v.Size, Size);
            for (var i = 0; i < max; i++)
            {
                _data[i] += v._data[i];
            }
        }

        public void Substract(Vector v)
        {
            var max = Math.Min(v.Size, Size);
            for (var i = 0; i < max; i++)
            {
                _data[i] -= v._data[i];
            }
        }

        public void Divide(double value)
        {
            for (var i = 0; i < Size; i++)
            {
                _data[i] /= value;
            }
        }

        public void Square()
        {
            for (var i = 0; i < Size; i++)
            {
                _data[i] *= _data[i];
            }
        }

        public void Squareroot()
        {
            for (var i = 0; i < Size; i++)
            {
                _data[i] = Math.Sqrt(_data[i]);
            }
        }

        public double GetLength()
        {
            double distance = 0;
            for (var i = 0; i < Size; i++)
            {
                distance += _data[i]*_data[i];
            }

            return Math.Sqrt(distance);
        }

        public double GetMean()
        {
            double avg = 0;
            for (var i = 0; i < Size; i++)
            {
                avg += _data[i];
            }

            return avg/_data.Count;
        }

        public void Normalize()
        {
            double length = GetLength();
            for (var i = 0; i < _data.Count; i++)
            {
                _data[i] /= length;
            }
        }

        /// <summary>
        /// Returns the sum of squared differences with no square root, e.g. (1,2) and (4,6) give
        /// 9+16=25.
        /// </summary>
        public static double Distance(Vector v1, Vector v2)
        {
            double distance = 0;
            var max = v1.Size > v2.Size ? v2.Size : v1.Size;

            for (var i = 0; i < max; i++)
            {
                distance += ((v1._data[i] - v2._data[i])*(v1._data[i] - v2._data[i]));
            }

            return distance;
        }

        public void Alterate(int percent, Vector stdDeviation)
        {
            for (var i = 0; i < Size; i++)
            {
                // Next(0,3) yields 0, 1 or 2 with equal chance: 1 adds the step, 2 subtracts it
                // and 0 leaves the element alone. With deviation 4 and percent 2 the step is 4.
                var random = RandomNumber.Next(0, 3);

                if (random == 1)
                {
                    _data[i] += (stdDeviation._data[i]/2)*percent;
                }
                else if (random == 2)
                {
                    _data[i] -= (stdDeviation._data[i]/2)*percent;
                }
            }
        }

        public static Vector GetMeanVector(Vector[] vectors, bool integer)
        {
            // Copies the first vector so no input is modified; at least one vector is needed, and
            // the result takes the first vector's size.
            var meanVector = new Vector(vectors[0]);
            for (var i = 1; i < vectors.Length; i++)
            {
                meanVector.Add(vectors[i]);
            }

            meanVector.Divide(vectors.Length);

            if (integer)
            {
                for (var i = 0; i < meanVector.Size; i++)
                {
                    // Math.Round defaults to rounding halves to even, so 2.5 becomes 2.
                    meanVector._data[i] = Math.Round(meanVector._data[i]);
                }
            }

            return meanVector;
        }

        public override string ToString()
        {
            // Each value is prefixed by a space, so 1 and 2 give " 1 2".
            return _data.Aggregate(String.Empty, (current, value) => current + (" " + value));
        }
    }
}
