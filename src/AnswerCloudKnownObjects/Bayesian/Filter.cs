using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;

namespace AnswerCloudKnownObjects.Bayesian
{
    // A naive Bayesian word filter: for each token, the chance that a page holding it is of the
    // bad corpus rather than the good one.
    public class Filter
    {
        Dictionary<string, double> probs = new Dictionary<string, double>();
        public void Load(Corpus good, Corpus bad)
        {
            double ngood = Math.Max(1, good.Tokens.Values.Sum(c => (long)c));
            double nbad = Math.Max(1, bad.Tokens.Values.Sum(c => (long)c));
            foreach (string token in good.Tokens.Keys.Union(bad.Tokens.Keys))
            {
                good.Tokens.TryGetValue(token, out int gc);
                bad.Tokens.TryGetValue(token, out int bc);
                // Good counts are doubled, and rare tokens get no probability.
                double g = 2.0 * gc;
                double b = bc;
                if (g + b > 5)
                    probs[token] = Math.Clamp((b / nbad) / (g / ngood + b / nbad), 0.01, 0.99);
            }
        }
        public void ToFile(string file)
        {
            File.WriteAllLines(file, probs.Keys.OrderBy(t => t, StringComparer.Ordinal).Select(t => t + "\t" + probs[t].ToString(CultureInfo.InvariantCulture)));
        }
    }
}
