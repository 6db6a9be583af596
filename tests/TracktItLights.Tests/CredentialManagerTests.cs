/*
 * Registers the free teacher through the shared helper, then works the account through one
 * CredentialManager obtained as ILoginUser and cast to ICreateUser or IResetPassword, so all the
 * calls in a test share one instance. Each test runs against its own database, which is why no
 * user exists before registering.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The free edition's local account (registering, logging in, resetting and changing the password) through CredentialManager, taken as the login screen takes it
    /// (ILoginUser, and as ICreateUser and IResetPassword)
    /// </summary>
    public class CredentialManagerTests : LogicTestFolder
    {
        [Fact]
        public async Task RegisteringAFreeAccountKeepsTheTeacherAndTheRegistration()
        {
            var credentials = Kernel.Get<ILoginUser>();
            Assert.False(((ICreateUser)credentials).DoUsersExist());

            var id = await RegisterAsync();

            // The teacher id is expected to be a GUID in the hyphenated D format.
            Assert.True(Guid.TryParseExact(id, "D", out _));
            Assert.True(((ICreateUser)credentials).DoUsersExist());
            Assert.Equal("ann", credentials.GetFirstFoundUserName());
            // Registration is expected to write the email and the school, joined by a semicolon,
            // to registrationdetails.txt in the Personal folder.
            Assert.Equal("ann@school.example;Hill School",
                File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "registrationdetails.txt")));
        }

        [Fact]
        public async Task FreeLoginTakesThePasswordOnly()
        {
            var id = await RegisterAsync();
            var credentials = Kernel.Get<ILoginUser>();

            Assert.Equal(id, await credentials.LoginUserAsync("ann", Secure("apple")));
            // A wrong password yields an empty string, not null.
            Assert.Equal(string.Empty, await credentials.LoginUserAsync("ann", Secure("pear")));

            // a school account that cannot be made leaves the free one in place
            Assert.Equal(string.Empty, await ((ICreateUser)credentials).CreateUserAsync("not a name!", Secure("plum")));
            Assert.Equal(id, await credentials.LoginUserAsync("ann", Secure("apple")));
        }

        [Fact]
        public async Task TheRightAnswerResetsAForgottenPassword()
        {
            await RegisterAsync();
            var credentials = Kernel.Get<ILoginUser>();
            var reset = (IResetPassword)credentials;

            Assert.True(await credentials.DoesUserExist("ann"));
            var questions = (await reset.GetQuestionsAsync("ann")).ToArray();
            Assert.Equal("First pet?", questions.Single().Question);
            // An unknown user name gives no questions rather than failing.
            Assert.Empty(await reset.GetQuestionsAsync("bob"));

            Assert.False(reset.CheckAnswers(questions, new[] { "Max" }).Item2);
            // CheckAnswers returns a pair whose Item2 tells whether the answers matched; on a
            // match, Item1 is expected to be null.
            var check = reset.CheckAnswers(questions, new[] { "Rex" });
            Assert.True(check.Item2);
            Assert.Null(check.Item1);

            Assert.True(await reset.ResetPasswordAsync(Secure("banana"), "ann"));
            Assert.False(string.IsNullOrEmpty(await credentials.LoginUserAsync("ann", Secure("banana"))));
        }

        [Fact]
        public async Task ThePasswordIsChangedOnlyWithTheCurrentOne()
        {
            var id = await RegisterAsync();
            var credentials = Kernel.Get<ILoginUser>();
            var reset = (IResetPassword)credentials;

            // The change is refused when the current password is wrong, and logging in with the
            // new password checks that the accepted change took effect.
            Assert.False(await reset.ChangePasswordAsync(id, Secure("wrong"), Secure("cherry")));
            Assert.True(await reset.ChangePasswordAsync(id, Secure("apple"), Secure("cherry")));
            Assert.Equal(id, await credentials.LoginUserAsync("ann", Secure("cherry")));
        }
    }
}
