/*
 * Drives the shared keystroke database from the command line. "add" stores one timing vector as a
 * successful sample for a named user. "identify" profiles the users that have enough samples,
 * names the user closest to a given vector, and prints that user's distance and the equal error
 * rate.
 */
using System;
using System.Collections.Generic;
using KeyStroke.Core;

namespace KeyStroke.Example
{
    /// <summary>
    /// Records timing vectors and identifies the user of one, through KeyStroke.Core alone.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            DataBase db = DataBase.Instance;
            // Upgrade runs before any read or write, so older tables gain the columns that the
            // calls below use.
            db.Upgrade();
            db.Password = "sample passphrase";

            if (args.Length == 3 && args[0] == "add")
            {
                long userId = db.AddUser(args[1]);
                // Only the vector text, the passphrase and the user id carry data here; the other
                // fields stay empty or zero.
                long sampleId = db.AddKeystrokes("", "", "", "", args[2], db.Password, userId, 0, "", "");
                // A real sample id records this attempt as a success.
                db.AddKeystrokeTyping(userId, sampleId);
                Console.WriteLine("user " + userId + ", sample " + sampleId);
                return 0;
            }

            if (args.Length == 2 && args[0] == "identify")
            {
                Dictionary<long, string> users = db.GetUsers(6);
                var management = new KeyStrokeManagement(users);
                Console.Write(management.ComputeData());
                // With no qualifying user, ComputeData returns only a message, so identification
                // is skipped.
                if (users.Count > 0)
                {
                    var vector = new Vector(args[1]);
                    long userId = management.Identify(vector);
                    Console.WriteLine("Identified : " + users[userId]);
                    Console.WriteLine("Distance : " + management.Verify(userId, vector));

                    double eer;
                    List<KeyValuePair<double, double>> far, frr, roc, xy;
                    management.ComputeAverageFarFrrRoc(management.GetTresholdMinValue(), management.GetTresholdMaxValue(), 100, out eer, out far, out frr, out roc, out xy);
                    Console.WriteLine("EER : " + eer);
                }
                return 0;
            }

            Console.WriteLine("usage: add NAME \"T1 T2 ...\" | identify \"T1 T2 ...\"");
            return 1;
        }
    }
}
