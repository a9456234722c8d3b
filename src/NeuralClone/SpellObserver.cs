/*
 * Keeps a word list that ignores case and rebuilds a string word by word. Each space-separated
 * word is replaced by the closest listed word when the edit distance is at most 2. A word with no
 * close match is kept as typed. The list starts from a fixed seed and grows by single words, by
 * word arrays, by merging another observer's list, or from a text file. It can be saved one word
 * per line.
 */
using System;
using System.Collections.Generic;

namespace NeuralClone
{
    // ============ SPELL OBSERVER ============
    public class SpellObserver
    {
        private HashSet<string> Lexicon { get; set; }
        private List<Neuron> ObservedLayer { get; set; }

        public SpellObserver(List<Neuron> layer)
        {
            ObservedLayer = layer;
            // The OrdinalIgnoreCase comparer makes Contains and Add ignore letter case.
            Lexicon = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "hello", "world", "neural", "network", "intelligence", "artificial",
                "machine", "learning", "deep", "data", "bonjour", "monde", "réseau",
                "neuronal", "apprentissage", "tornerix", "ixsavik", "computer", "science",
                "code"
            };
        }

        /// <summary>
        /// Starts from the seed words and adds every word from the previous observer.
        /// </summary>
        public SpellObserver(List<Neuron> layer, SpellObserver previous) : this(layer) => Lexicon.UnionWith(previous.Lexicon);

        public void AddWord(string word) => Lexicon.Add(word.ToLower());
        public void AddWords(string[] words) => Array.ForEach(words, w => Lexicon.Add(w.ToLower()));

        public string Correct(string input)
        {
            // Runs of spaces collapse because empty entries are dropped, and the result is
            // rejoined with single spaces. An empty input returns an empty string.
            var words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var corrected = new List<string>();

            foreach (var word in words)
            {
                // Known words are kept exactly as typed, including their case.
                if (Lexicon.Contains(word))
                {
                    corrected.Add(word);
                    continue;
                }

                var closest = FindClosest(word);
                corrected.Add(closest ?? word);
                if (closest != null)
                    Console.WriteLine($"[Observer] Correction: '{word}' → '{closest}'");
            }

            return string.Join(" ", corrected);
        }

        private string FindClosest(string word)
        {
            // Because the comparison is strict, a tie keeps whichever word the set enumerated
            // first.
            int minDist = int.MaxValue;
            string best = null;

            foreach (var lexWord in Lexicon)
            {
                int dist = LevenshteinDistance(word.ToLower(), lexWord);
                if (dist < minDist)
                {
                    minDist = dist;
                    best = lexWord;
                }
            }

            // For example, "nueral" is at distance 2 from "neural" and is accepted, while a best
            // distance of 3 returns null. An empty list leaves minDist at int.MaxValue, which also
            // gives null.
            return minDist <= 2 ? best : null;  // Tolérance 2 erreurs
        }

        private int LevenshteinDistance(string s1, string s2)
        {
            // dist[i, j] is the edit count between the first i characters of s1 and the first j
            // characters of s2. For example, "cat" and "cut" end at 1.
            var dist = new int[s1.Length + 1, s2.Length + 1];

            for (int i = 0; i <= s1.Length; i++) dist[i, 0] = i;
            for (int j = 0; j <= s2.Length; j++) dist[0, j] = j;

            for (int i = 1; i <= s1.Length; i++)
                for (int j = 1; j <= s2.Length; j++)
                {
                    int cost = s1[i - 1] == s2[j - 1] ? 0 : 1;
                    // The three options are deleting from s1, inserting into s1, and substituting
                    // a character, which costs 0 when the characters already match.
                    dist[i, j] = Math.Min(Math.Min(dist[i - 1, j] + 1, dist[i, j - 1] + 1), dist[i - 1, j - 1] + cost);
                }

            return dist[s1.Length, s2.Length];
        }

        public void SaveLexicon(string path)
        {
            System.IO.File.WriteAllLines(path, Lexicon);
            Console.WriteLine($"[Lexique] Sauvegardé: {Lexicon.Count} mots → {path}");
        }

        /// <summary>
        /// Words are added to the current list rather than replacing it, and a missing file is
        /// skipped without any message. The printed count is the number of lines read, including
        /// duplicates.
        /// </summary>
        public void LoadLexicon(string path)
        {
            if (System.IO.File.Exists(path))
            {
                var words = System.IO.File.ReadAllLines(path);
                foreach (var w in words)
                    Lexicon.Add(w.ToLower());
                Console.WriteLine($"[Lexique] Chargé: {words.Length} mots");
            }
        }
    }
}
