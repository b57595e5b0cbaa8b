/*
 * Checks login, project listing and logout against the shared server, and that a wrong password
 * leaves no session behind.
 */
using System.IO;
using Xunit;

namespace bl.Tests
{
    [Collection("stand-in")]
    public class LoginTests
    {
        readonly StandIn server;

        public LoginTests(StandIn server)
        {
            this.server = server;
        }

        [Fact]
        public void LoginThenProjectsListsTheUsersProjectsSortedUntilLogout()
        {
            // zeta is created before alpha, so the alphabetical listing below cannot come from
            // creation order alone.
            server.Project("bob", "zeta", "a.txt", "a");
            server.Project("bob", "alpha", "b.txt", "b");
            string home = Bl.NewFolder();

            Assert.Contains("Logging in... succeeded.", Bl.Login(home, "bob", "bob-pass"));
            string output = Bl.Run(home, null, null, "projects").output;
            Assert.Contains("Listing... succeeded.", output);
            Assert.Contains("    bob | alpha\n    bob | zeta\n", output);

            Bl.Run(home, null, null, "logout");
            // After logout the p alias can no longer list projects.
            Assert.Contains("Failed: Unable to retrieve projects.", Bl.Run(home, null, null, "p").output);
        }

        [Fact]
        public void AWrongPasswordIsRefusedAndLeavesNoSession()
        {
            string home = Bl.NewFolder();
            string output = Bl.Login(home, "bob", "wrong");
            Assert.Contains("Logging in... failed.", output);
            // The typed password is not echoed into the output.
            Assert.DoesNotContain("Password: wrong", output);
            // A failed login writes no cookies file under home/blive.
            Assert.False(File.Exists(Path.Combine(home, "blive", "cookies")));

            Assert.Contains("Not logged in.", Bl.Run(home, null, null, "status", "alpha").output);
        }
    }
}
