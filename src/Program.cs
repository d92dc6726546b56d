/*
 * Builds a classifier file named corpus.txt for each topic directory under a root tree, training
 * it on text pages inside the topic as hits and on pages elsewhere in the tree as misses. Main
 * seeds a shared queue with the root's immediate subdirectories and keeps 17 worker slots filled
 * with threads running analyze. Each worker takes one directory, gathers two Corpus objects
 * through the recursive loadrec, trains a Filter, writes the file and then queues that directory's
 * children. Parsed pages are cached in a shared dictionary keyed by path, and a _Processed.txt
 * file beside each page keeps its token counts between runs.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using AnswerCloudKnownObjects.Bayesian;

namespace CatgoryCorpusBuilder
{
    class Program
    {
        /// <summary>
        /// Default root of the tree; the full path of the first command-line argument replaces it.
        /// </summary>
        static string basedir = "D:\\Discs\\apps\\zip\\Top";
        /// <summary>
        /// Topic names are the part of a path after this separator-wrapped "Top" segment.
        /// </summary>
        static string top = Path.DirectorySeparatorChar + "Top" + Path.DirectorySeparatorChar;
        /// <summary>
        /// Largest number of segments a relative topic path may have; "Arts\Music\Jazz\Bands" has 4
        /// and is processed, while a fifth level is skipped both as a topic and while walking
        /// pages.
        /// </summary>
        static int leveldeep = 4;
        /// <summary>
        /// Directories waiting for a worker; dequeue and enqueue lock on this queue itself.
        /// </summary>
        static Queue<string> q = new Queue<string>(100000);
        /// <summary>
        /// Parsed page corpora keyed by page path; a null value means some thread has claimed that
        /// page and is still parsing it.
        /// </summary>
        static IDictionary<string, Corpus> Corpuses = new ConcurrentDictionary<string, Corpus>();
        /// <summary>
        /// Names of workers that reached their finally block, which Main uses to refill the slot.
        /// </summary>
        static ArrayList donethreads = ArrayList.Synchronized(new ArrayList());
        /// <summary>
        /// Time of the last progress line from loadrec, shared by all threads.
        /// </summary>
        static DateTime lout = DateTime.Now;
        static void Main(string[] args)
        {
            if (args.Length > 0)
                basedir = Path.GetFullPath(args[0]);
            string[] dirs = Directory.GetDirectories(basedir);
            foreach(string dir in dirs)
            {
                q.Enqueue(dir);
            }
            // Each slot holds at most one worker, and each worker handles at most one directory
            // before it ends.
            Thread[] ts = new Thread[17];
            // The scheduler stops once no worker in a slot is alive and the queue is empty.
            while (ts.Any(t => t != null && t.IsAlive) || q.Count > 0)
            {
                for (int i = 0; i < ts.Length; i++)
                {
                    // A slot is refilled when it is empty, its thread has stopped, or its name was
                    // reported in donethreads; the name is removed first so one report causes only
                    // one restart.
                    if (ts[i] == null || !ts[i].IsAlive || donethreads.Contains("t" + i))
                    {
                        if (donethreads.Contains("t" + i))
                            donethreads.Remove("t" + i);
                        System.Threading.Thread.Sleep(1000);
                        Console.WriteLine("Using Thread :" + i + " !!!");
                        ts[i] = new Thread(analyze);
                        // The worker reports this same name to donethreads, which links the report
                        // back to slot i.
                        ts[i].Name = "t" + i;
                        ts[i].Start();
                        
                    }
                }
                System.Threading.Thread.Sleep(300);
            }
        }
        private static void analyze()
        {
            try
            {
                string dir = "";
                // Dequeue throws on an empty queue; the catch leaves dir empty and the worker
                // returns at once.
                lock (q)
                    try
                    {
                        dir = q.Dequeue();
                    }
                    catch (Exception)
                    {

                    }
                if (dir == "")
                    return;
                // The topic path is taken relative to "\Top\". A path without that segment stays
                // rooted and is never cut off by the depth limit.
                string cat = dir.Contains(top) ? dir.Split(new string[] { top }, StringSplitOptions.None)[1] : dir;
                // Example: "Arts\Music" splits into 2 segments, which is within the limit of 4, so
                // the topic is built.
                if (cat.Split(new char[] { Path.DirectorySeparatorChar }).Length > leveldeep && !Path.IsPathRooted(cat))
                    return;
                Console.WriteLine(dir.Split(new string[] { top }, StringSplitOptions.None)[1] + " " + File.Exists(Path.Combine(dir, "corpus.txt")));
                Console.WriteLine("=========================================================");
                // Any existing corpus.txt is deleted here, so the check below always passes and
                // every topic is rebuilt on each run.
                if (File.Exists(Path.Combine(dir, "corpus.txt")))
                    File.Delete(Path.Combine(dir, "corpus.txt"));
                if (!File.Exists(Path.Combine(dir, "corpus.txt")))
                {
                    Filter f = new Filter();
                    Corpus hits = new Corpus();
                    Corpus misses = new Corpus();
                    Console.WriteLine("Loading hits");
                    try
                    {
                       // Hits come from the topic's own subtree with no exclusion; a failure is
                       // logged and misses still load.
                       loadrec(hits, dir, dir, false);
                    }
                    catch (Exception exx)
                    {
                        Console.WriteLine(exx.Message);
                        Console.Write(exx.StackTrace);
                    }
                    Console.WriteLine("Loading misses");
                    // Misses come from the whole root tree with exclusion on, so any directory
                    // whose path contains a word of this topic is left out.
                    loadrec(misses, dir, basedir, true);
                    Console.WriteLine("processing: " + dir);
                    f.Load(misses, hits);
                    Console.WriteLine("saving: " + dir);
                    if (File.Exists(Path.Combine(dir, "corpus.txt")))
                        File.Delete(Path.Combine(dir, "corpus.txt"));
                    f.ToFile(Path.Combine(dir, "corpus.txt"));
                    Console.WriteLine("saved: " + dir);
                }
                
                // Children are queued only after this topic is saved; the second Contains under
                // the lock stops two workers from queueing the same child.
                string[] ns = Directory.GetDirectories(dir);
                foreach(string n in ns)
                {
                    if (!q.Contains(n))
                    {
                        lock (q)
                        {
                            try
                            {
                                if (!q.Contains(n))
                                {
                                    q.Enqueue(n);
                                }
                            }
                            catch (Exception exx)
                            {
                                Console.WriteLine(exx.Message);
                                Console.Write(exx.StackTrace );
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.Write(ex.StackTrace  );
                // Waits for a line of console input, so this worker and its slot stay alive until
                // someone answers.
                Console.ReadLine();
            }
            finally
            {
                try
                {
                    string name = Thread.CurrentThread.Name;
                    
                    Console.WriteLine("Closing Thread :"+name+" !!!");
                    // Recorded before Abort so Main sees the name and refills the slot.
                    donethreads.Add(name);
                    Thread.CurrentThread.Abort();
                    Console.WriteLine("Closed Thread :"+name+" !!!");
                }
                catch (Exception)
                {
                    
                }
            }
        }
        /// <summary>
        /// Merges every unprocessed page under dir, and then its subdirectories, into crp; cat is
        /// the topic being built and is used only for exclusion and logging.
        /// </summary>
        private static void loadrec(Corpus crp, string cat, string dir, bool exclude)
        {
            string dcat = dir.Contains(top) ? dir.Split(new string[]{top}, StringSplitOptions.None)[1] : dir;
            string pcat = cat.Contains(top) ? cat.Split(new string[] { top }, StringSplitOptions.None)[1] : cat;
            if (dcat.Split(new char[] { Path.DirectorySeparatorChar }).Length > leveldeep && !Path.IsPathRooted(dcat))
                return;
            

            // Prints at most one progress line about every 5 seconds across all threads.
            if(TimeSpan.Compare(DateTime.Now.Subtract(lout),new TimeSpan(0,0,0,5))>0)
            {
                lout = DateTime.Now;
                Console.WriteLine(Thread.CurrentThread.Name+": [" +pcat+"] "+ dcat+" "+exclude);
            }
            if (exclude)
            {
                string[] cats = cat.Split(new string[] { top }, StringSplitOptions.None);
                if (cats.Length > 1)
                {
                    // Example: topic "Arts\Visual_Arts" gives the words Arts, Visual, Arts, world,
                    // region and reference; a directory whose full path holds any of them,
                    // ignoring case, is skipped with its whole subtree.
                    string excludedtext = cats[1] + ",world,region,reference";
                    string[] excludedwords = excludedtext.Split(new string[] { Path.DirectorySeparatorChar.ToString(), "_", "," }, StringSplitOptions.None);
                    foreach (string s in excludedwords)
                    {
                        if (s != "" && s.ToLower() != "and")
                        {
                            if (dir.ToLower().Contains(s.ToLower()) && exclude)
                                return;
                        }
                    }
                }
            }
            // Page files are named page_*.txt; their _Processed.txt token-count files are not
            // pages.
            string[] files = Directory.GetFiles(dir,"page_*.txt").Where(f => !f.EndsWith("_Processed.txt")).ToArray();
            List<string> cont = new List<string>();
            int tim = 0;
            // Repeats until every page is in cont; tim counts passes, each pass after the fifth
            // sleeps one second, and the loop gives up after 100.
            while(cont.Count<files.Length)
            {
                if (++tim > 5)
                {
                    System.Threading.Thread.Sleep(1000);
                    Console.WriteLine("Waiting at : [" + tim + "] " + cat + " on -> " + dir);
                    if (tim > 100)
                    {
                        Console.WriteLine("Gave up on : [" + tim + "] " + dir);
                        break;
                    }
                }
                foreach (string file in files)
                {
                    if (!cont.Contains(file))
                    {
                        bool claimed = false;
                        // The unlocked check skips pages already cached; the lock uses the
                        // interned path, so every thread locks the same object for the same page.
                        if (!Corpuses.ContainsKey(file))
                        {
                            lock (string.Intern(file))
                            {
                                try
                                {
                                    // This is checked again inside the lock so that only one
                                    // thread claims a file. That thread sets claimed and does the
                                    // slow parse outside the lock.
                                    if (!Corpuses.ContainsKey(file))
                                    {
                                        // A saved token-count file is loaded directly; otherwise a
                                        // null placeholder marks this thread as the one that will
                                        // parse the page.
                                        if (File.Exists(file.Replace(".txt", "_Processed.txt")))
                                        {
                                            Corpuses.Add(file, new Corpus(file.Replace(".txt", "_Processed.txt"), true));
                                        }
                                        else
                                        {
                                            Corpuses.Add(file, null);
                                            claimed = true;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure marks the page as done so later passes do not
                                    // retry it.
                                    cont.Add(file);
                                    Console.WriteLine(ex.Message);
                                }
                            }
                            try
                            {
                                if (claimed)
                                {
                                    // Parsing runs outside the lock; until it finishes, other
                                    // threads see null and wait for later passes.
                                    Corpuses[file] = new Corpus(file);
                                    if (!File.Exists(file.Replace(".txt", "_Processed.txt")))
                                        Corpuses[file].SaveTokenCounts(file.Replace(".txt", "_Processed.txt"));
                                }
                            }
                            catch (Exception ex)
                            {
                                cont.Add(file);
                                Console.WriteLine(Thread.CurrentThread.Name+"! ERR " + file + ex.Message + "\n" + ex.StackTrace);
                            }
                        }
                        try
                        {
                            if (Corpuses.ContainsKey(file))
                            {
                                // A page still null after 50 passes is dropped from this merge
                                // without being merged.
                                if (Corpuses[file] == null)
                                {
                                    if (tim > 50)
                                    {
                                        cont.Add(file);
                                    }
                                }
                                else
                                {
                                    // cont is checked at the top of the loop, so each page is
                                    // merged into crp at most once per call.
                                    crp.Merge(Corpuses[file]);
                                    cont.Add(file);
                                }
                            }
                            else
                            {
                                Console.WriteLine(Thread.CurrentThread.Name + "?????????? ERR " + file + "?????????");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(Thread.CurrentThread.Name + "! ERR " + file + ex.Message + "\n" + ex.StackTrace);
                        }
                    }
                }
            }

            string[] dirs = Directory.GetDirectories(dir);
            // Random keys give the subdirectories a random visiting order; a repeated key is drawn
            // again because SortedDictionary rejects duplicates.
            SortedDictionary<double, string> ordered = new SortedDictionary<double,string>();
            Random rand = new Random(DateTime.Now.Millisecond);
            foreach (string s in dirs)
            {
                double d = rand.NextDouble();
                while (ordered.ContainsKey(d))
                {
                    d = rand.NextDouble();
                }
                ordered.Add(d, s);
            }
            foreach (string s in ordered.Values)
            {
                // Recursion keeps the same topic and exclusion flag, so the depth and word checks
                // apply at every level.
                loadrec(crp, cat, s, exclude);
            }
        }
    }
}
