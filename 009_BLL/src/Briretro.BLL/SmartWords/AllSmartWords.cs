/*
 * Exposes a fixed array of smart words as a collection, so that one replacement pass applies each
 * of them in array order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Briretro.BLL.SmartWords
{
    public class AllSmartWords : SmartWordCollection, ISmartWords
    {
        private ISmartWord[] _smartWords;

        public AllSmartWords(ISmartWord[] smartWords)
        {
            _smartWords = smartWords;
        }

        protected override List<ISmartWord> GetSmartWords()
        {
            return _smartWords.ToList();
        }
    }
}
