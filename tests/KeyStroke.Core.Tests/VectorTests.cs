/*
 * Checks Vector arithmetic on small worked values, the parsing extensions that skip blank entries,
 * and Raise on both empty and subscribed handlers.
 */
using System;
using KeyStroke.Core.Linq;
using Xunit;

namespace KeyStroke.Core.Tests
{
    public class VectorTests
    {
        [Fact]
        public void ComputesInPlace()
        {
            var v = new Vector("1 2");
            v.Add(new Vector("3 4 5"));
            // (1, 2) plus (3, 4, 5) keeps the receiver's length and gives (4, 6), with each value
            // written after a space.
            Assert.Equal(" 4 6", v.ToString());
            v.Substract(new Vector("2"));
            v.Divide(2);
            // Subtracting (2) changes only the first value, giving (2, 6), and halving gives (1,
            // 3).
            Assert.Equal(new[] { 1.0, 3.0 }, v.Data);
            v.Square();
            // The squares (1, 9) average 5, and their roots (1, 3) give a length of √10.
            Assert.Equal(5, v.GetMean());
            v.Squareroot();
            Assert.Equal(Math.Sqrt(10), v.GetLength());

            // Squared differences are summed over the shorter length: 3² + 4² = 25, and the 9 is
            // ignored.
            Assert.Equal(25, Vector.Distance(new Vector("1 2"), new Vector("4 6 9")));
            var unit = new Vector("3 4");
            unit.Normalize();
            Assert.Equal(new[] { 0.6, 0.8 }, unit.Data);
            // The plain means are 1.5 and 3.5, but this result is written as 2 and 4.
            Assert.Equal(" 2 4", Vector.GetMeanVector(new[] { new Vector("1 3"), new Vector("2 4") }, true).ToString());
        }

        [Fact]
        public void AlteratesByHalfTheDeviationTimesPercent()
        {
            var v = new Vector("10 10 10 10 10 10 10 10");
            v.Alterate(3, new Vector("4 4 4 4 4 4 4 4"));
            // Half the deviation, 4, times 3 is 6, so each value either stays 10 or moves to 4 or
            // 16.
            Assert.All(v.Data, d => Assert.Contains(d, new[] { 4.0, 10.0, 16.0 }));
        }

        [Fact]
        public void ParsesSkippingBlanks()
        {
            Assert.Equal(new long[] { 1, 2 }, new[] { "1", "", " ", "2" }.ToLong());
            // Splitting on single spaces yields empty entries, which the parser drops.
            Assert.Equal(new[] { 1.0, 2.0 }, "1  2 ".Split(' ').ToDouble());
        }

        [Fact]
        public void RaisesToSubscribersOnly()
        {
            EventHandler none = null;
            // Raise on a null handler returns without throwing.
            none.Raise(this);
            EventHandler<PasswordEventArgs> noneWithArgs = null;
            noneWithArgs.Raise(this, new PasswordEventArgs("a", "b"));

            object sender = null;
            PasswordEventArgs received = null;
            var args = new PasswordEventArgs("expected", "entered");
            EventHandler<PasswordEventArgs> handler = (s, e) => { sender = s; received = e; };
            // The handler receives the same sender and the same args instance.
            handler.Raise(this, args);
            Assert.Same(this, sender);
            Assert.Same(args, received);
        }
    }
}
