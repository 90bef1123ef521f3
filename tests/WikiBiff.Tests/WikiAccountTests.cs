/*
 * Integration tests that run WikiAccount against a local MediaWiki at localhost/mediawiki/ with
 * the users Watcher and Other. Pages are edited and sessions are ended by MediaWiki maintenance
 * scripts run as www-data through runuser. Each test builds its account with Account and then
 * checks the status strings that Program shows.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;
using WikiBiff;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WikiBiff.Tests
{
    public class WikiAccountTests
    {
        // Edits a page of the set-up script's wiki with MediaWiki's own edit.php, as www-data
        private static void Edit(string user, string title, string flags)
        {
            // The title is quoted because it contains spaces, such as "Watched page". A new GUID
            // as the text makes each call a real change that creates a new revision.
            Maintenance("edit.php --user " + user + " " + flags + " \"" + title + "\"", "Edit " + Guid.NewGuid().ToString());
        }

        private static void Maintenance(string script, string input)
        {
            // Reading stdin by redirect requires UseShellExecute to be false. Closing stdin ends
            // the input so the script can finish, and a non-zero exit fails the test.
            ProcessStartInfo psi = new ProcessStartInfo("runuser", "-u www-data -- php /usr/share/mediawiki/maintenance/" + script);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            Process p = Process.Start(psi);
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        private static WikiAccount Account(string username, string password, string apipath)
        {
            // The arguments follow the same order as the LoadAccounts call: messages and watchlist
            // checks on, every other flag off, and maxDiffs set to 5.
            return new WikiAccount(1, "localhost", apipath, username, password, true, true, false, false, false, false, false, false, false, false, 5);
        }

        [Fact]
        public void NewMessagesAreFoundThenCleared()
        {
            WikiAccount acct = Account("Watcher", "WatcherPass1", "/mediawiki/");
            // An edit by another user to Watcher's talk page raises the new-messages flag.
            Edit("Other", "User talk:Watcher", "");

            Assert.True(acct.CheckMessages());
            Assert.Equal("New messages waiting", acct.lastStatus);
            // The colon in the title appears URL-encoded as %3a.
            Assert.Equal("/mediawiki/index.php?title=User_talk%3aWatcher", acct.talkPageUrl);

            acct.ClearNewMessages();
            Assert.False(acct.CheckMessages());
            Assert.Equal("No new messages", acct.lastStatus);
        }

        [Fact]
        public void WatchlistReportsOthersEditsOnly()
        {
            WikiAccount acct = Account("Watcher", "WatcherPass1", "/mediawiki/");
            WatchlistResult[] result;

            Thread.Sleep(1000);
            Edit("Other", "Watched page", "");
            // Watcher's own edit sits between two edits by Other, and only the two edits by Other
            // are expected.
            Edit("Watcher", "Watched page", "");
            Edit("Other", "Watched page", "");

            result = acct.CheckWatchlist();
            Assert.Equal("2 new edits on watchlist", acct.lastWlStatus);
            Assert.Equal(2, result.Length);
            Assert.Equal("Watched page", result[0].title);
            Assert.StartsWith("http://localhost/mediawiki/index.php?diff=prev&oldid=", result[0].url);
            // Newest first, which CheckAll relies on when it sets lastTime from the first entry.
            Assert.True(result[0].timestamp >= result[1].timestamp);

            // Logged out elsewhere: the check logs in again, and the next one works
            Maintenance("invalidateUserSessions.php --user Watcher", "");
            Assert.Null(acct.CheckWatchlist());
            Assert.Equal("Logged out, will check again on next attempt", acct.lastWlStatus);
            // The same two edits come back because CheckWatchlist itself does not advance
            // lastTime.
            Assert.Equal(2, acct.CheckWatchlist().Length);
        }

        [Fact]
        public void WatchlistMinorFilterLeavesOutOtherEdits()
        {
            WikiAccount acct = Account("Watcher", "WatcherPass1", "/mediawiki/");
            WatchlistResult[] result;

            // With minor set, only one of Other's two edits, the minor one and the plain one, is
            // reported, and the status uses the singular form.
            acct.minor = true;
            Thread.Sleep(1000);
            Edit("Other", "Watched page", "--minor");
            Edit("Other", "Watched page", "");

            result = acct.CheckWatchlist();
            Assert.Equal("1 new edit on watchlist", acct.lastWlStatus);
            Assert.Single(result);
        }

        [Fact]
        public void CheckMessagesSaysWhyItCannotCheck()
        {
            WikiAccount acct = Account("Watcher", "wrong password", "/mediawiki/");
            Assert.False(acct.CheckMessages());
            Assert.StartsWith("Server rejected login: ", acct.lastStatus);

            acct = Account("Watcher", "WatcherPass1", "/nowiki/");
            Assert.False(acct.CheckMessages());
            Assert.Equal("Error received from server (script directory path is probably bad) while trying to login", acct.lastStatus);

            acct = Account("", "WatcherPass1", "/mediawiki/");
            Assert.False(acct.CheckMessages());
            Assert.Equal("Username not specified", acct.lastStatus);
        }
    }
}
