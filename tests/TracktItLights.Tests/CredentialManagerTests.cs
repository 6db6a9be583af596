using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// J1, J2, J4 and J5 (the free edition's local account) through CredentialManager
    /// </summary>
    public class CredentialManagerTests : LogicTestFolder
    {
        [Fact]
        public async Task J1_RegisteringAFreeAccountKeepsTheTeacherAndTheRegistration()
        {
            Assert.False(CredentialManager.DoUsersExist());

            var id = await RegisterAsync();

            Assert.True(Guid.TryParseExact(id, "D", out _));
            Assert.True(CredentialManager.DoUsersExist());
            Assert.Equal("ann", CredentialManager.GetFirstFoundUserName());
            Assert.Equal("ann@school.example;Hill School",
                File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "registrationdetails.txt")));
        }

        [Fact]
        public async Task J2_FreeLoginTakesThePasswordOnly()
        {
            var id = await RegisterAsync();

            Assert.Equal(id, await CredentialManager.LoginUserAsync("ann", Secure("apple")));
            Assert.Equal(string.Empty, await CredentialManager.LoginUserAsync("ann", Secure("pear")));
        }

        [Fact]
        public async Task J4_TheRightAnswerResetsAForgottenPassword()
        {
            await RegisterAsync();

            Assert.True(await CredentialManager.DoesUserExist("ann"));
            var questions = (await CredentialManager.GetQuestionsAsync("ann")).ToArray();
            Assert.Equal("First pet?", questions.Single().Question);

            Assert.False(CredentialManager.CheckAnswersAsync(questions, new[] { "Max" }).Item2);
            var check = CredentialManager.CheckAnswersAsync(questions, new[] { "Rex" });
            Assert.True(check.Item2);
            Assert.Null(check.Item1);

            Assert.True(await CredentialManager.ResetPasswordAsync(Secure("banana"), "ann"));
            Assert.False(string.IsNullOrEmpty(await CredentialManager.LoginUserAsync("ann", Secure("banana"))));
        }

        [Fact]
        public async Task J5_ThePasswordIsChangedOnlyWithTheCurrentOne()
        {
            var id = await RegisterAsync();

            Assert.False(await CredentialManager.ChangePasswordAsync(id, Secure("wrong"), Secure("cherry")));
            Assert.True(await CredentialManager.ChangePasswordAsync(id, Secure("apple"), Secure("cherry")));
            Assert.Equal(id, await CredentialManager.LoginUserAsync("ann", Secure("cherry")));
        }
    }
}
