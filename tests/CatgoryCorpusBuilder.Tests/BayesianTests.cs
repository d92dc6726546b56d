/*
 * Builds pages in a temporary directory, turns them into Corpus token counts or a Filter, and
 * compares the files that SaveTokenCounts and ToFile write line by line against expected lines.
 * xUnit makes a new instance for each test, so each test gets its own directory from the field
 * initializer, and Dispose deletes that directory with its contents.
 */
using System;
using System.Globalization;
using System.IO;
using AnswerCloudKnownObjects.Bayesian;
using Xunit;

namespace CatgoryCorpusBuilder.Tests
{
    public class BayesianTests : IDisposable
    {
        string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string Page(string name, string text)
        {
            string file = Path.Combine(dir, name);
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void TokensAreLowercasedRunsWithoutBareNumbers()
        {
            Corpus c = new Corpus(Page("page_1.txt", "Don't PAY $5, pay-day 2024 don't!"));
            c.SaveTokenCounts(Path.Combine(dir, "out.txt"));
            // "Don't" and "don't" both lower to don't, for a count of 2. "2024" is all digits and
            // is dropped. "$5" is kept because '$' is no digit, and in ordinal order '$' sorts
            // before letters.
            Assert.Equal(new[] { "$5\t1", "don't\t2", "pay\t1", "pay-day\t1" }, File.ReadAllLines(Path.Combine(dir, "out.txt")));
        }

        [Fact]
        public void SavedCountsReadBackAndMerge()
        {
            string page = Page("page_1.txt", "b a B c");
            new Corpus(page).SaveTokenCounts(Path.Combine(dir, "saved.txt"));
            Corpus c = new Corpus(page, false);
            c.Merge(new Corpus(Path.Combine(dir, "saved.txt"), true));
            c.SaveTokenCounts(Path.Combine(dir, "out.txt"));
            // The page gives a1 b2 c1 and the saved file reads back the same counts, so Merge adds
            // them to a2 b4 c2.
            Assert.Equal(new[] { "a\t2", "b\t4", "c\t2" }, File.ReadAllLines(Path.Combine(dir, "out.txt")));
        }

        [Fact]
        public void FilterKeepsFrequentTokensAndClampsProbabilities()
        {
            // good: low 3, mid 2; bad: high 6, mid 2, edge 5.
            Corpus good = new Corpus(Page("good.txt", "low low low mid mid"));
            Corpus bad = new Corpus(Page("bad.txt", "high high high high high high mid mid edge edge edge edge edge"));
            Filter f = new Filter();
            f.Load(good, bad);
            f.ToFile(Path.Combine(dir, "corpus.txt"));
            // low passes the threshold only with its good count doubled; edge (5) does not pass.
            string mid = ((2.0 / 13) / (4.0 / 5 + 2.0 / 13)).ToString(CultureInfo.InvariantCulture);
            // With ngood 5 and nbad 13, high has g=0, b=6, giving 1, which is clamped to 0.99. Low
            // has b=0, giving 0, which is raised to 0.01. Mid has g=4, b=2.
            Assert.Equal(new[] { "high\t0.99", "low\t0.01", "mid\t" + mid }, File.ReadAllLines(Path.Combine(dir, "corpus.txt")));
        }
    }
}
