using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using Xunit;

namespace TracktItLights.Tests
{
    public class UserRepositoryTests : TestFolder
    {
        private static SecureString Secure(string text)
        {
            var secure = new SecureString();
            foreach (var c in text) secure.AppendChar(c);
            return secure;
        }

        private static async Task<string> CreateFreeUserAsync(UserRepositoryFactory factory)
        {
            using (var questions = new RepositoryFactory<PasswordQuestion>())
            {
                return await factory.GetRepository().CreateUserAsync("ann", "ann@school.example", "Hill School", Secure("apple"),
                    new[] { "First pet?" }, new[] { "Rex" }, questions.GetRepository());
            }
        }

        [Fact]
        public async Task FreeAccountLogsInWithItsPasswordOnly()
        {
            var factory = new UserRepositoryFactory(new Hasher());
            var id = await CreateFreeUserAsync(factory);

            Assert.False(string.IsNullOrEmpty(id));
            Assert.Equal(id, await factory.GetRepository().LoginUserAsync("ann", Secure("apple"), true));
            Assert.Equal(string.Empty, await factory.GetRepository().LoginUserAsync("ann", Secure("pear"), true));
        }

        [Fact]
        public async Task RightAnswerLetsThePasswordBeReset()
        {
            var factory = new UserRepositoryFactory(new Hasher());
            await CreateFreeUserAsync(factory);
            var repository = factory.GetRepository();
            var question = (await repository.GetQuestionsAsync("ann", new RepositoryFactory<PasswordQuestion>().GetRepository())).Single();

            Assert.Equal("First pet?", question.Question);
            Assert.False(repository.CheckAnswerAsync(question, "Max"));
            Assert.True(repository.CheckAnswerAsync(question, "Rex"));
            Assert.True(await repository.ResetPassword("ann", Secure("banana")));
            Assert.False(string.IsNullOrEmpty(await factory.GetRepository().LoginUserAsync("ann", Secure("banana"), true)));
        }

        [Fact]
        public async Task PasswordIsChangedOnlyWithTheCurrentOne()
        {
            var factory = new UserRepositoryFactory(new Hasher());
            var id = await CreateFreeUserAsync(factory);

            Assert.False(await factory.GetRepository().ChangePassword(id, Secure("wrong"), Secure("cherry")));
            Assert.True(await factory.GetRepository().ChangePassword(id, Secure("apple"), Secure("cherry")));
            Assert.Equal(id, await factory.GetRepository().LoginUserAsync("ann", Secure("cherry"), true));
        }

        [Fact]
        public async Task FindAsyncGivesTheMatchOrNull()
        {
            var student = new Student { Id = Guid.NewGuid(), FirstName = "Bo", LastName = "Lee" };
            using (var factory = new RepositoryFactory<Student>())
            {
                var repository = factory.GetRepository();
                repository.Add(student);
                await repository.CommitChangesAsync();
            }

            using (var factory = new RepositoryFactory<Student>())
            {
                var repository = factory.GetRepository();
                Assert.Equal("Bo", (await repository.FindAsync(s => s.Id == student.Id)).FirstName);
                Assert.Null(await repository.FindAsync(s => s.Id == Guid.Empty));
            }
        }
    }
}
