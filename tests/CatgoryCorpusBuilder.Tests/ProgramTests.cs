/*
 * Starts the built program as a child process against a topic tree under a fresh GUID-named
 * folder. It then checks the corpus.txt written in each topic folder, the _Processed.txt caches
 * left beside pages, and the console output. Write places pages below top. Run passes top as the
 * sole argument and returns everything printed. Probabilities reads a topic's corpus.txt back into
 * a token map. Dispose removes the whole tree after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CatgoryCorpusBuilder.Tests
{
    // Runs the program as its own process on a temporary tree. The tree's path is free of topic
    // words, since the exclusion reads the whole path.
    public class ProgramTests : IDisposable
    {
        string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string top => Path.Combine(tmp, "d1", "d2", "d3", "Top");

        public void Dispose()
        {
            Directory.Delete(tmp, true);
        }

        void Write(string page, string text)
        {
            // Creates any missing parent folders, so one call can write a page several topic
            // levels deep.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(top, page)));
            File.WriteAllText(Path.Combine(top, page), text);
        }

        string Run()
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CatgoryCorpusBuilder.dll"));
            psi.ArgumentList.Add(top);
            using Process p = Process.Start(psi);
            // Closing standard input at once makes any read from it end instead of waiting on the
            // test runner's console.
            p.StandardInput.Close();
            // Reading starts before the wait, so a full output pipe cannot stall the child while
            // the test waits for it to exit.
            var output = p.StandardOutput.ReadToEndAsync();
            // Waits up to 600000 ms, or ten minutes. On timeout the whole process tree is killed
            // before the assertion fails the test.
            bool exited = p.WaitForExit(600000);
            if (!exited)
                p.Kill(true);
            Assert.True(exited, "the program did not stop by itself");
            return output.Result;
        }

        Dictionary<string, double> Probabilities(string topic)
        {
            // Each line is token TAB probability, the format Filter.ToFile writes, so parsing uses
            // the invariant culture as that writer does.
            return File.ReadAllLines(Path.Combine(top, topic, "corpus.txt")).Select(l => l.Split('\t'))
                .ToDictionary(a => a[0], a => double.Parse(a[1], CultureInfo.InvariantCulture));
        }

        [Fact]
        public void BuildsTopicClassifiersDownToFourLevels()
        {
            Write("Arts/page_1.txt", "common common paint");
            Write("Arts/Music/page_1.txt", "common paint");
            Write("Arts/Music/Jazz/Bebop/page_1.txt", "common paint");
            Write("Arts/Music/Jazz/Bebop/Early/page_1.txt", "common paint quark quark quark quark quark quark");
            Write("Science/page_1.txt", "quark quark quark quark quark quark common");
            Write("Regional/page_1.txt", "quark quark quark quark quark quark paint paint");
            Run();
            foreach (string topic in new[] { "Arts", "Arts/Music", "Arts/Music/Jazz", "Arts/Music/Jazz/Bebop", "Science", "Regional" })
                Assert.True(File.Exists(Path.Combine(top, topic, "corpus.txt")), topic);
            // Early is the fifth level below Arts. It gets no corpus.txt, and its six quarks are
            // missing from the counts below.
            Assert.False(File.Exists(Path.Combine(top, "Arts/Music/Jazz/Bebop/Early/corpus.txt")));
            // Science: hits {quark 6, common 1}; misses Arts to depth 4 {common 4, paint 3}.
            Dictionary<string, double> science = Probabilities("Science");
            // Hits act as the bad corpus and misses as the good one. Common is b=1 over 7 against
            // doubled g=8 over 7.
            Assert.Equal((1.0 / 7) / (8.0 / 7 + 1.0 / 7), science["common"], 9);
            Assert.Equal(0.99, science["quark"]);
            // Paint has g=6, b=0, giving 0, which is raised to 0.01. Quark has b=6, g=0, giving 1,
            // which is cut to 0.99.
            Assert.Equal(0.01, science["paint"]);
            // Arts: hits {common 4, paint 3}; misses Science alone {quark 6, common 1}.
            Dictionary<string, double> arts = Probabilities("Arts");
            // Common has b=4 over 7 against doubled g=2 over 7.
            Assert.Equal((4.0 / 7) / (2.0 / 7 + 4.0 / 7), arts["common"], 9);
            // Paint has hits 3 and misses 0, so g+b=3 fails the threshold of more than 5.
            Assert.False(arts.ContainsKey("paint"));
        }

        [Fact]
        public void ReusesCachedPageCounts()
        {
            Write("Arts/page_1.txt", "paint paint paint brush");
            Write("Science/page_1.txt", "quark quark quark brush");
            Run();
            // After the first run, each page has a count cache beside it.
            Assert.True(File.Exists(Path.Combine(top, "Arts/page_1_Processed.txt")));
            Assert.True(File.Exists(Path.Combine(top, "Science/page_1_Processed.txt")));
            string before = File.ReadAllText(Path.Combine(top, "Arts/corpus.txt"));
            Write("Arts/page_1.txt", "other words entirely");
            // A cut cache is reported and passed over, not waited on.
            Write("Regional/page_1.txt", "city");
            Write("Regional/page_1_Processed.txt", "cut");
            string output = Run();
            Assert.DoesNotContain("Gave up on", output);
            // Arts' page text changed but its corpus.txt did not, so the second run counted Arts
            // from its cache.
            Assert.Equal(before, File.ReadAllText(Path.Combine(top, "Arts/corpus.txt")));
            // No cache file was itself taken as a page and cached again.
            Assert.Empty(Directory.GetFiles(top, "*_Processed_Processed.txt", SearchOption.AllDirectories));
        }

        [Fact]
        public void ReportsUnreadablePagesAndStillBuildsEveryTopic()
        {
            foreach (string topic in new[] { "Arts", "Science" })
            {
                Write(topic + "/page_1.txt", "common words here");
                Write(topic + "/Sub/page_1.txt", "more common words");
                // Each page_9.txt links to a path that does not exist, so opening it fails.
                File.CreateSymbolicLink(Path.Combine(top, topic, "page_9.txt"), Path.Combine(top, "missing"));
            }
            string output = Run();
            Assert.Contains("page_9.txt", output);
            foreach (string topic in new[] { "Arts", "Arts/Sub", "Science", "Science/Sub" })
                Assert.True(File.Exists(Path.Combine(top, topic, "corpus.txt")), topic);
            // Workers wait on the unreadable page; a slot still gets no new thread before its last one closes.
            HashSet<string> open = new HashSet<string>();
            // In output order, each Using number must not already be open and each Closing number
            // must be open. The match text is shown when either fails.
            foreach (Match m in Regex.Matches(output, @"(Using|Closing) Thread :t?(\d+)"))
                Assert.True(m.Groups[1].Value == "Using" ? open.Add(m.Groups[2].Value) : open.Remove(m.Groups[2].Value), m.Value);
        }
    }
}
