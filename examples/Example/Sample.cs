/*
 * Each Sample gets a creation-order Id and records whether InitPLEngine received an engine; Total
 * sums Values and Fail always throws, while Plain holds only a defaulted Title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Example
{
    // Created by a model with New; receives Planimate's engine through InitPLEngine.
    public class Sample
    {
        /// <summary>
        /// Shared by all instances, so Id reads 1, 2, 3 in creation order.
        /// </summary>
        static int created;

        public int Id { get; } = ++created;
        public bool HasEngine { get; private set; }
        public double Rate { get; set; }
        public int Count { get; set; }
        public string Title { get; set; }
        public DateTime Start { get; set; }
        public Color Colour { get; set; }
        public double[] Values { get; set; }
        public Dictionary<string, int> Codes { get; set; }

        public void InitPLEngine(object engine)
        {
            HasEngine = engine != null;
        }

        public int Total(double scale, out double total)
        {
            // Values {1,2,3} with scale 2 gives total 12 and returns 3; Values must be set first.
            total = Values.Sum() * scale;
            return Values.Length;
        }

        public void Fail()
        {
            throw new InvalidOperationException("Sample failed");
        }
    }

    // A class without InitPLEngine.
    public class Plain
    {
        public string Title { get; set; } = "plain";
    }
}
