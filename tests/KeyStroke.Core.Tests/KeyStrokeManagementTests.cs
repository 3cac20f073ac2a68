/*
 * Stores users whose samples follow three clearly different timing shapes, then checks
 * KeyStrokeManagement on them. The checks cover profile computation, verification distances,
 * identification, FAR and FRR against thresholds, and score distributions. Each test works under
 * its own passphrase in the shared database. Every KeyStrokeManagement is built from GetUsers and
 * run through ComputeData before it is queried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace KeyStroke.Core.Tests
{
    public class KeyStrokeManagementTests
    {
        /// <summary>
        /// Sample i of a shape drifts by i and 2i at two positions, so one user's samples stay
        /// close while the shapes' differing orders of magnitude keep users apart. For example,
        /// shape 0 gives '100 200 300 400' at i = 0 and '109 200 318 400' at i = 9.
        /// </summary>
        private static readonly Func<int, string>[] Shapes =
        {
            i => (100 + i) + " 200 " + (300 + 2 * i) + " 400",
            i => "400 " + (300 + i) + " 200 " + (100 + 2 * i),
            i => (100 + i) + " 400 100 " + (400 + 2 * i)
        };

        /// <summary>
        /// Stores three users of clearly different shapes with count samples each under the
        /// passphrase, and returns their ids.
        /// </summary>
        private static long[] AddUsers(string passphrase, int count)
        {
            DataBase db = TestDb.Use(passphrase);
            // User u is named after the passphrase followed by u.
            return Shapes.Select((shape, u) => TestDb.AddSamples(db, passphrase + u, count, shape)).ToArray();
        }

        /// <summary>
        /// Runs on the three users and a fourth with too few samples, whom the run skips.
        /// </summary>
        private static KeyStrokeManagement Computed(string passphrase, int count)
        {
            AddUsers(passphrase, count);
            // GetUsers(1) still lists this three-sample user.
            TestDb.AddSamples(DataBase.Instance, passphrase + " short", 3, Shapes[0]);
            var management = new KeyStrokeManagement(DataBase.Instance.GetUsers(1));
            management.ComputeData();
            return management;
        }

        [Fact]
        public void ComputesProfilesForAllOneOrGeneratedUsers()
        {
            long[] ids = AddUsers("profiles", 6);
            DataBase db = DataBase.Instance;

            string all = new KeyStrokeManagement(db.GetUsers(6)).ComputeData();
            Assert.Contains("Nb users : 3", all);
            // Six samples per user give five profile vectors and one test vector, as the
            // single-user run below reports.
            Assert.Contains("Nb test vectors : 1", all);

            var one = new KeyStrokeManagement(db.GetUsers(6));
            Assert.Contains("Nb vectors : 5", one.ComputeData(ids[1]));
            // Only ids[1] has a profile here, so even a shape 0 vector is identified as that user.
            Assert.Equal(ids[1], one.Identify(new Vector(Shapes[0](0))));

            TestDb.AddSamples(db, "profiles short", 3, Shapes[0]);
            var robust = new KeyStrokeManagement(db.GetUsers(1));
            // The robust run with -1 reports ten generated vectors and keeps 30 in all.
            Assert.Contains("10 Generated  vectors", robust.ComputeData(true, -1));
            Assert.Equal(30, robust.GeneratedVectors.Count);
        }

        [Fact]
        public void ComputeDataFailsWithoutUsersOrSamples()
        {
            DataBase db = TestDb.Use("too few");
            // No user has samples under 'too few', so ComputeData returns this message instead of
            // throwing.
            Assert.Equal("No user matches the requirements !\r\n", new KeyStrokeManagement(db.GetUsers(1)).ComputeData());

            long userId = TestDb.AddSamples(db, "too few user", 3, Shapes[0]);
            // With only three samples the computation throws a plain Exception; Assert.Throws
            // requires that exact type.
            Assert.Throws<Exception>(() => new KeyStrokeManagement(db.GetUsers(1)).ComputeData(userId));
        }

        [Fact]
        public void VerifiesAndIdentifiesByShape()
        {
            long[] ids = AddUsers("shapes", 6);
            var management = new KeyStrokeManagement(DataBase.Instance.GetUsers(6));
            management.ComputeData();

            // Verify returns a distance, which is smaller for the user whose shape matches.
            Assert.True(management.Verify(ids[0], new Vector(Shapes[0](9))) < management.Verify(ids[1], new Vector(Shapes[0](9))));
            for (int u = 0; u < 3; u++)
                Assert.Equal(ids[u], management.Identify(new Vector(Shapes[u](9))));
        }

        [Fact]
        public void ComputesErrorRates()
        {
            KeyStrokeManagement management = Computed("rates", 8);
            double max = management.GetTresholdMaxValue();
            // Threshold values may include double.MaxValue, and the maximum is expected to skip
            // it.
            Assert.True(max < double.MaxValue);

            // At the largest finite threshold every attempt is accepted (FAR 1, FRR 0), both
            // overall and in the two-argument form with 0. Below every distance, at -1, every
            // attempt is rejected.
            Assert.Equal(new[] { 1.0, 0.0, 1.0, 0.0 }, new[] { management.GetFar(max), management.GetFrr(max), management.GetFar(max, 0), management.GetFrr(max, 0) });
            Assert.Equal(new[] { 0.0, 1.0, 0.0, 1.0 }, new[] { management.GetFar(-1), management.GetFrr(-1), management.GetFar(-1, 0), management.GetFrr(-1, 0) });
            foreach (double threshold in management.GetTresholdValues())
                Assert.Equal(0, management.GetFrr(threshold, 0) * 3 % 1, 6);

            double eer;
            List<KeyValuePair<double, double>> far, frr, roc, xy;
            management.ComputeAverageFarFrrRoc(management.GetTresholdMinValue(), max, 10, out eer, out far, out frr, out roc, out xy);
            // The shapes are fully separated, so the equal error rate is 0.
            Assert.Equal(0, eer);
            // Ten steps give ten points for far, frr and roc, while xy holds eleven.
            Assert.Equal(new[] { 10, 10, 10, 11 }, new[] { far.Count, frr.Count, roc.Count, xy.Count });
            // At the minimum threshold, every genuine attempt is still rejected.
            Assert.Equal(1, frr[0].Value);

            // The per-user variant, here given 2, returns no xy list.
            management.ComputeUserFarFrrRoc(management.GetTresholdMinValue(), max, 10, 2, out eer, out far, out frr, out roc);
            Assert.Equal(0, eer);
            Assert.Equal(new[] { 10, 10, 10 }, new[] { far.Count, frr.Count, roc.Count });
        }

        [Fact]
        public void ComputesScoreDistributions()
        {
            KeyStrokeManagement management = Computed("distributions", 6);
            List<double> values = management.GetTresholdValues();

            Assert.Equal(values.Distinct(), values);
            Assert.Equal(values.Min(), management.GetTresholdMinValue());
            Assert.Equal(values.Where(v => v < double.MaxValue).Max(), management.GetTresholdMaxValue());
            // The frequencies over all distinct threshold values sum to 1.
            Assert.Equal(1, values.Sum(management.GetFrequencyThreshold), 6);

            List<KeyValuePair<double, double>> inter = management.GetInterDistribution(4);
            List<KeyValuePair<double, double>> intra = management.GetIntraDistribution(4);
            Assert.Equal(new[] { 4, 4 }, new[] { inter.Count, intra.Count });
            // Both four-bucket distributions start at the smallest threshold value, and the shares
            // in each sum to 1.
            Assert.Equal(new[] { values.Min(), values.Min() }, new[] { inter[0].Key, intra[0].Key });
            Assert.Equal(1, inter.Sum(p => p.Value), 6);
            Assert.Equal(1, intra.Sum(p => p.Value), 6);
        }
    }
}
