/*
 * Rewrites a string, replacing parts of it with smart words.
 */
namespace Briretro.BLL.SmartWords
{
    public interface ISmartWord
    {
        string ReplaceWithSmartWord(string input);
    }
}
