/*
 * Applies a list of smart words to text in sequence, with each word working on the previous one's
 * output.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Briretro.BLL.SmartWords
{
    public abstract class SmartWordCollection : ISmartWord
    {
        private List<ISmartWord> _smartWords;

        protected abstract List<ISmartWord> GetSmartWords();

        public string ReplaceWithSmartWord(string input)
        {
            var retVal = input;
            // The list is built only once some bracketed run of letters appears, including empty
            // "[]"; after the first build it is cached for the instance's lifetime.
            if (ContainsSmartword(input))
            {
                if (_smartWords == null)
                {
                    _smartWords = GetSmartWords();
                }

                foreach (var smartWord in _smartWords)
                {
                    retVal = smartWord.ReplaceWithSmartWord(retVal);
                }
            }

            return retVal;
        }

        private bool ContainsSmartword(string input)
        {
            return Regex.IsMatch(input, @"\[[A-z]*\]");
        }
    }
}
