/*
 * Tests SpellObserver, which is built over a list of neurons and corrects words against its
 * lexicon. Words near a lexicon entry are replaced, known and far words are kept, and added words
 * persist through SaveLexicon and LoadLexicon.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace NeuralClone.Tests
{
    public class SpellObserverTests
    {
        [Fact]
        public void CorrectFixesNearWordsKeepsKnownOnesAndLeavesFarOnes()
        {
            // Comme InitializeNetwork
            var network = new NeuralNetwork(new[] { 20, 64, 32, 20 }, 0.1f);
            var observer = new SpellObserver(network.Layers[0]);
            observer.AddWords(new[] { "cerveau", "brain" });

            // bonjour is not among the added words, so it must already be known. The double space
            // collapses to one, Neural keeps its capital, and helloxyz is too far from every entry
            // to change.
            Assert.Equal("bonjour cerveau Neural helloxyz", observer.Correct("bonjur  cervaeu Neural helloxyz"));
        }

        [Fact]
        public void AddedWordsAreUsedAndCarriedOverBySaveAndLoad()
        {
            var observer = new SpellObserver(new List<Neuron>());
            Assert.Equal("zorglib", observer.Correct("zorglib"));

            // The correction comes out lowercase even though Zorglub was added with a capital.
            observer.AddWord("Zorglub");
            Assert.Equal("zorglub", observer.Correct("zorglib"));

            string path = Path.GetTempFileName();
            try
            {
                observer.SaveLexicon(path);
                // The fresh observer can know zorglub only from the loaded file. finally removes
                // the temp file even when an assertion fails.
                var fresh = new SpellObserver(new List<Neuron>());
                fresh.LoadLexicon(path);
                Assert.Equal("zorglub", fresh.Correct("zorglib"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
