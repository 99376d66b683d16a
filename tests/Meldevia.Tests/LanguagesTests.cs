/*
 * Drives the language endpoints through TestProgram.Send under three logins, reading the language
 * list as an ordinary user after each step. It checks that this user's PUT to activate a language
 * is refused and changes nothing, while the other two logins can activate the language and then
 * deactivate it.
 */
using System.Net;
using System.Net.Http;
using Xunit;

namespace Meldevia.Tests
{
    public class LanguagesTests
    {
        [Fact]
        public void AnAdminActivatesALanguageThatOthersCannotChange()
        {
            Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Put, "api/meldevia/365/languages/sv-se/activate", "bob@contoso.com").StatusCode);
            // Read right after the refused PUT, so a still inactive entry shows that the Forbidden
            // call changed nothing.
            Assert.Contains("{\"LanguageTag\":\"sv-se\",\"DisplayName\":\"Svenska\",\"Active\":false}", TestProgram.Send(HttpMethod.Get, "api/meldevia/365/languages", "bob@contoso.com").Read());

            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Put, "api/meldevia/365/languages/sv-se/activate", "lang@contoso.com").StatusCode);
            Assert.Contains("{\"LanguageTag\":\"sv-se\",\"DisplayName\":\"Svenska\",\"Active\":true}", TestProgram.Send(HttpMethod.Get, "api/meldevia/365/languages", "bob@contoso.com").Read());

            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Put, "api/meldevia/365/languages/sv-se/deactivate", "admin@contoso.com").StatusCode);
            Assert.Contains("\"sv-se\",\"DisplayName\":\"Svenska\",\"Active\":false}", TestProgram.Send(HttpMethod.Get, "api/meldevia/365/languages", "bob@contoso.com").Read());
        }
    }
}
