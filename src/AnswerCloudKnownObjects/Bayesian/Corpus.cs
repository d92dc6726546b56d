using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace AnswerCloudKnownObjects.Bayesian
{
    // A bag of token counts, taken from a page's text or from a file written by SaveTokenCounts.
    public class Corpus
    {
        internal Dictionary<string, int> Tokens = new Dictionary<string, int>();
        public Corpus()
        {
        }
        public Corpus(string file) : this(file, false)
        {
        }
        public Corpus(string file, bool processed)
        {
            if (processed)
            {
                // Each line is "token<TAB>count".
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] parts = line.Split('\t');
                    Add(parts[0], int.Parse(parts[1]));
                }
                return;
            }
            // A token is a longest run of letters, digits, '-', ''' and '$', lowercased. A run of
            // digits alone is no token.
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"[\p{L}\p{Nd}'$-]+"))
            {
                if (!m.Value.All(char.IsDigit))
                    Add(m.Value.ToLowerInvariant(), 1);
            }
        }
        private void Add(string token, int count)
        {
            Tokens.TryGetValue(token, out int old);
            Tokens[token] = old + count;
        }
        public void Merge(Corpus other)
        {
            foreach (KeyValuePair<string, int> kv in other.Tokens)
                Add(kv.Key, kv.Value);
        }
        public void SaveTokenCounts(string file)
        {
            File.WriteAllLines(file, Tokens.Keys.OrderBy(t => t, StringComparer.Ordinal).Select(t => t + "\t" + Tokens[t]));
        }
    }
}
