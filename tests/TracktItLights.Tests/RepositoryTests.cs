/*
 * Adds a student through one RepositoryFactory and disposes it, then reads through a second
 * factory, so FindAsync must find the committed row; a predicate that matches nothing gives null.
 */
using System;
using System.Threading.Tasks;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using Xunit;

namespace TracktItLights.Tests
{
    public class RepositoryTests : TestFolder
    {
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
                // No student was given Guid.Empty as its id.
                Assert.Null(await repository.FindAsync(s => s.Id == Guid.Empty));
            }
        }
    }
}
